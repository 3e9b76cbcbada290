/*
 * Decodes TIME column bytes into a .NET value through an XProtocolEncoder constructed with null.
 */
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Protocol;

namespace MySqlX.Data
{
  internal static class XTableRow
  {
    public static object ProcessTimeArray(byte[] data) => new XProtocolEncoder(null).ParseValue(data, ColumnType.Time);
  }
}
