using MySqlX.XDevAPI.Relational;
using Mysqlx.Resultset;

namespace MySqlX.Protocol.X
{
  internal class XValueDecoderFactory
  {
    /// <summary>
    /// Yields null whatever the column or field type, so callers must handle null.
    /// </summary>
    public static ValueDecoder GetValueDecoder(Column c, ColumnMetaData.Types.FieldType type)
    {
      return null;
    }
  }
}
