using MySqlX.XDevAPI.Relational;
using Mysqlx.Resultset;

namespace MySqlX.Protocol.X
{
  internal class XValueDecoderFactory
  {
    /// <summary>
    /// The decoder of the types that have one; null for the others, which XProtocolEncoder reads itself.
    /// </summary>
    public static ValueDecoder GetValueDecoder(Column c, ColumnMetaData.Types.FieldType type)
    {
      ValueDecoder decoder;
      switch (type)
      {
        case ColumnMetaData.Types.FieldType.Float: decoder = new FloatDecoder(true); break;
        case ColumnMetaData.Types.FieldType.Double: decoder = new FloatDecoder(false); break;
        case ColumnMetaData.Types.FieldType.Set: decoder = new SetDecoder(); break;
        case ColumnMetaData.Types.FieldType.Datetime: decoder = new XDateTimeDecoder(); break;
        case ColumnMetaData.Types.FieldType.Time: decoder = new XTimeDecoder(); break;
        default: return null;
      }
      decoder.Metadata = c;
      return decoder;
    }
  }
}
