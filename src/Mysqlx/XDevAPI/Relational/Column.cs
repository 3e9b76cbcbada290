using Mysqlx.Resultset;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Protocol.X;

namespace MySqlX.XDevAPI.Relational
{
  /// <summary>
  /// A column of a result: its names and the type its values decode to.
  /// </summary>
  public sealed class Column
  {
    internal Column() { }

    internal Column(ColumnMetaData metadata)
    {
      ColumnLabel = metadata.Name;
      Length = metadata.Length;
      ContentType = metadata.ContentType;
      // Where the factory has a decoder for the type, the decoder sets the metadata; the chain
      // below covers types without one.
      ValueDecoder decoder = XValueDecoderFactory.GetValueDecoder(this, metadata.Type);
      if (decoder != null)
        decoder.SetMetadata();
      else if (metadata.Type == ColumnMetaData.Types.FieldType.Sint)
        Type = ColumnType.Int;
      else if (metadata.Type == ColumnMetaData.Types.FieldType.Uint)
        Type = Length <= 3 ? ColumnType.Tinyint : ColumnType.UInt;
      else if (metadata.Type == ColumnMetaData.Types.FieldType.Bit)
        Type = ColumnType.Bit;
      else if (metadata.Type == ColumnMetaData.Types.FieldType.Enum)
        Type = ColumnType.Enum;
      else
        Type = metadata.Collation == 63 ? ColumnType.Bytes : ColumnType.String;
    }

    public string ColumnLabel { get; }
    public uint Length { get; }
    public ColumnType Type { get; internal set; }

    internal ColumnType ColumnType => Type;
    internal uint ContentType { get; }
  }
}
