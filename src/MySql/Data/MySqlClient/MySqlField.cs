/*
 * Parses one column-definition packet into a name, character set index, length, unsigned flag and
 * type, skipping the fields it does not keep. GetIMySqlValue maps a type to the value object that
 * holds it; the reader asks for a fresh one per column and row, and parameters use it to write
 * values.
 */
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// A column definition of a result set.
  /// </summary>
  internal class MySqlField
  {
    public string ColumnName { get; private set; }
    public int CharacterSetIndex { get; private set; }
    public long ColumnLength { get; private set; }
    public MySqlDbType Type { get; private set; }
    public bool IsUnsigned { get; private set; }
    public long MaxLength { get; set; }

    public static MySqlField Read(MySqlPacket packet, Driver driver)
    {
      var field = new MySqlField();
      for (int i = 0; i < 4; i++)
        packet.ReadLenString();  // catalog, database, table, original table
      field.ColumnName = packet.ReadLenString();
      packet.ReadLenString();  // original name
      packet.ReadFieldLength();  // length of the fixed fields
      field.CharacterSetIndex = packet.ReadInteger(2);
      field.ColumnLength = (long)packet.ReadULong(4);
      // the wire type where MySqlDbType names it, else text
      var type = (MySqlDbType)packet.ReadByte();
      field.IsUnsigned = (packet.ReadInteger(2) & 32) != 0;  // UNSIGNED_FLAG
      // Example: a type byte the enum does not define, with a column length of 4294967295, gives
      // LongText; with any other length it gives VarString.
      field.Type = System.Enum.IsDefined(type) ? type : field.ColumnLength == uint.MaxValue ? MySqlDbType.LongText : MySqlDbType.VarString;
      return field;
    }

    public IMySqlValue GetValueObject() => GetIMySqlValue(Type, IsUnsigned);

    internal static IMySqlValue GetIMySqlValue(MySqlDbType type, bool isUnsigned = false)
    {
      switch (type)
      {
        // Int64 takes no unsigned flag, unlike the smaller integers below.
        case MySqlDbType.Int64: return new MySqlInt64(true);
        case MySqlDbType.Byte: case MySqlDbType.Int16: case MySqlDbType.Year: case MySqlDbType.Int24: case MySqlDbType.Int32:
          return new MySqlInt32(type, isUnsigned, true);
        case MySqlDbType.Float: return new MySqlSingle(true);
        case MySqlDbType.Double: return new MySqlDouble(true);
        case MySqlDbType.Decimal: return new MySqlDecimal(true);
        case MySqlDbType.Date: case MySqlDbType.DateTime: case MySqlDbType.Timestamp: return new MySqlDateTime(type, true);
        case MySqlDbType.Time: return new MySqlTimeSpan(true);
        // Every other type, whether defined or a fallback, is held as a MySqlString that keeps its
        // type.
        default: return new MySqlString(type, true);
      }
    }
  }
}
