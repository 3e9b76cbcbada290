namespace MySql.Data.MySqlClient.X.XDevAPI.Common
{
  /// <summary>
  /// The type of a result column, which decides the .NET type of its values.
  /// </summary>
  public enum ColumnType
  {
    Default,
    Tinyint,
    Int,
    UInt,
    Bit,
    Float,
    Double,
    String,
    Bytes,
    Enum,
    Set,
    Time,
    Datetime
  }
}
