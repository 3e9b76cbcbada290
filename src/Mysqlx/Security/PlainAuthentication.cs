using System.Text;

namespace MySqlX.Security
{
  /// <summary>
  /// The PLAIN mechanism: schema, user and password, each ended by a zero byte but the last.
  /// </summary>
  internal static class PlainAuthentication
  {
    public static byte[] GetAuthData(string schema, string user, string password)
    {
      return Encoding.UTF8.GetBytes($"{schema}\0{user}\0{password}");
    }
  }
}
