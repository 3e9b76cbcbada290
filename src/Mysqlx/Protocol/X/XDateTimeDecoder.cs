using Google.Protobuf;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Common;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol.X
{
  internal class XDateTimeDecoder : ValueDecoder
  {
    private ColumnType GetColumnType()
    {
      return new ColumnType();
    }

    /// <summary>
    /// Gives null for any bytes; the array is never read.
    /// </summary>
    public object ValueDecoder(byte[] bytes)
    {
      return null;
    }
    public override void SetMetadata()
    {
    }
  }
}
