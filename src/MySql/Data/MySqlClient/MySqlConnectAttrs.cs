/*
 * Declares connection attribute properties that are each labelled with a DisplayName key, and an
 * immutable error record holding a level, numeric code and message.
 */
using MySql.Data.MySqlClient.Properties;
using System.ComponentModel;
using System.Security.Cryptography;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Each property is tagged with the DisplayName key it is labelled under, such as _pid or
  /// _client_version.
  /// </summary>
  internal class MySqlConnectAttrs
  {
    [DisplayName("_client_name")]
    public string ClientName { get { return null; } }

    [DisplayName("_client_licence")]
    public string ClientLicence { get { return null; } }

    [DisplayName("_pid")]
    public string PID { get { return null; } }

    [DisplayName("_client_version")]
    public string ClientVersion { get { return null; } }

    [DisplayName("_os")]
    public string OS { get { return null; } }

    [DisplayName("_thread")]
    public string Thread { get { return null; } }

    [DisplayName("_platform")]
    public string Platform { get { return null; } }

    [DisplayName("_os_details")]
    public string OSDetails { get { return null; } }

    [DisplayName("_os")]
    public string OSName { get { return null; } }

    [DisplayName("_framework")]
    public string Framework { get { return null; } }
  }

  /// <summary>
  /// Values are set once in the constructor and kept in readonly fields, so an instance never
  /// changes after construction.
  /// </summary>
  public class MySqlError
  {
    public MySqlError(string level, int code, string message)
    {
      _level = level;
      _code = code;
      _message = message;
    }
    readonly string _level;

    public string Level
    {
      get { return _level; }
    }

    readonly int _code;

    public int Code
    {
      get { return _code; }
    }

    readonly string _message;

    public string Message
    {
      get { return _message; }
    }
  }
}
