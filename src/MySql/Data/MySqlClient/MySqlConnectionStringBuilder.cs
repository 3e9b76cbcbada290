/*
 * Parses and holds connection options. An attribute on each option property lists its keywords,
 * and the static constructor maps every one of those keywords to the first one in the list. The
 * indexer stores values under that first keyword, so "host", "address" and "server" all reach one
 * entry. Getters read the stored value through Get, which falls back to a default and converts
 * strings to the property's type. MySqlConnection copies a fresh builder from each connection
 * string it receives.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Reflection;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Names the keywords of a connection option; the first is the one stored.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class MySqlConnectionStringPropertyAttribute : Attribute
  {
    /// <summary>
    /// The first key is the one values are stored under, and the rest are synonyms for it.
    /// </summary>
    public readonly string[] keys;

    public MySqlConnectionStringPropertyAttribute(params string[] keys)
    {
      this.keys = keys;
    }
  }

  public class MySqlConnectionStringBuilder : DbConnectionStringBuilder
  {
    private static readonly Dictionary<string, string> synonyms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static MySqlConnectionStringBuilder()
    {
      // Each keyword is looked up without regard to case. For a keyword listed twice, the last
      // property to list it wins.
      foreach (PropertyInfo property in typeof(MySqlConnectionStringBuilder).GetProperties())
        foreach (var attribute in property.GetCustomAttributes<MySqlConnectionStringPropertyAttribute>())
          foreach (string key in attribute.keys)
            synonyms[key] = attribute.keys[0];
    }

    public MySqlConnectionStringBuilder() { }

    public MySqlConnectionStringBuilder(string connectionString)
    {
      ConnectionString = connectionString;
    }

    /// <summary>
    /// Reads and writes both go through Key, so for example this["Data Source"] and this["server"]
    /// name the same value.
    /// </summary>
    public override object this[string keyword]
    {
      get { return base[Key(keyword)]; }
      set { base[Key(keyword)] = value; }
    }

    /// <summary>
    /// Keywords that no attribute lists pass through unchanged.
    /// </summary>
    private static string Key(string keyword) => synonyms.TryGetValue(keyword, out string key) ? key : keyword;

    /// <summary>
    /// key must be the attribute's first keyword, since values are stored only under that name.
    /// </summary>
    private T Get<T>(string key, T defaultValue)
    {
      if (!TryGetValue(key, out object value))
        return defaultValue;
      // Spaces are removed and case is ignored, so "verify ca" parses to VerifyCA and "named pipe"
      // to NamedPipe. An unknown name throws when the property is read.
      if (typeof(T).IsEnum)
        return (T)Enum.Parse(typeof(T), value.ToString().Replace(" ", ""), true);
      // Strings convert with the invariant culture, so "3307" becomes 3307u and "true" becomes
      // true. A value that can't be converted throws on read.
      return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An empty string is returned when no server is given.
    /// </summary>
    [MySqlConnectionStringProperty("server", "host", "data source", "datasource", "address")]
    public string Server { get => Get("server", ""); set => this["server"] = value; }

    /// <summary>
    /// Defaults to 3306.
    /// </summary>
    [MySqlConnectionStringProperty("port")]
    public uint Port { get => Get("port", 3306u); set => this["port"] = value; }

    /// <summary>
    /// Null when unset, in which case the handshake writes an empty user name.
    /// </summary>
    [MySqlConnectionStringProperty("user id", "uid", "user", "username", "user name")]
    public string UserID { get => Get<string>("user id", null); set => this["user id"] = value; }

    [MySqlConnectionStringProperty("password", "pwd")]
    public string Password { get => Get<string>("password", null); set => this["password"] = value; }

    // the password the authentication plugin answers with
    internal string PasswordOption => Password;

    [MySqlConnectionStringProperty("database", "initial catalog")]
    public string InitialCatalog { get => Get("database", ""); set => this["database"] = value; }

    /// <summary>
    /// Defaults to 15.
    /// </summary>
    [MySqlConnectionStringProperty("connection timeout", "connect timeout", "connectiontimeout")]
    public uint ConnectionTimeout { get => Get("connection timeout", 15u); set => this["connection timeout"] = value; }

    /// <summary>
    /// Defaults to 30.
    /// </summary>
    [MySqlConnectionStringProperty("default command timeout", "command timeout")]
    public int DefaultCommandTimeout { get => Get("default command timeout", 30); set => this["default command timeout"] = value; }

    [MySqlConnectionStringProperty("keepalive", "keep alive")]
    public uint Keepalive { get => Get("keepalive", 0u); set => this["keepalive"] = value; }

    /// <summary>
    /// Defaults to Sockets. Any alias of MySqlConnectionProtocol, or its number, is accepted.
    /// </summary>
    [MySqlConnectionStringProperty("protocol", "connection protocol", "connectionprotocol")]
    public MySqlConnectionProtocol ConnectionProtocol { get => Get("protocol", MySqlConnectionProtocol.Sockets); set => this["protocol"] = value; }

    [MySqlConnectionStringProperty("pipe", "pipe name", "pipename")]
    public string PipeName { get => Get<string>("pipe", null); set => this["pipe"] = value; }

    /// <summary>
    /// Defaults to MYSQL.
    /// </summary>
    [MySqlConnectionStringProperty("shared memory name", "sharedmemoryname")]
    public string SharedMemoryName { get => Get("shared memory name", "MYSQL"); set => this["shared memory name"] = value; }

    [MySqlConnectionStringProperty("compress", "use compression", "usecompression")]
    public bool UseCompression { get => Get("compress", false); set => this["compress"] = value; }

    [MySqlConnectionStringProperty("allow load local infile", "allowloadlocalinfile")]
    public bool AllowLoadLocalInfile { get => Get("allow load local infile", false); set => this["allow load local infile"] = value; }

    [MySqlConnectionStringProperty("interactive", "interactive session", "interactivesession")]
    public bool InteractiveSession { get => Get("interactive", false); set => this["interactive"] = value; }

    [MySqlConnectionStringProperty("use affected rows", "useaffectedrows")]
    public bool UseAffectedRows { get => Get("use affected rows", false); set => this["use affected rows"] = value; }

    /// <summary>
    /// Defaults to true, in which case Open joins Transaction.Current.
    /// </summary>
    [MySqlConnectionStringProperty("auto enlist", "autoenlist")]
    public bool AutoEnlist { get => Get("auto enlist", true); set => this["auto enlist"] = value; }

    /// <summary>
    /// Defaults to 25 and sizes the connection's ProcedureCache.
    /// </summary>
    [MySqlConnectionStringProperty("procedure cache size", "procedurecachesize", "procedure cache", "procedurecache")]
    public uint ProcedureCacheSize { get => Get("procedure cache size", 25u); set => this["procedure cache size"] = value; }

    // type names, separated by ';'
    [MySqlConnectionStringProperty("commandinterceptors", "command interceptors")]
    public string CommandInterceptors { get => Get<string>("commandinterceptors", null); set => this["commandinterceptors"] = value; }

    /// <summary>
    /// Defaults to None.
    /// </summary>
    [MySqlConnectionStringProperty("ssl mode", "sslmode", "ssl-mode")]
    public MySqlSslMode SslMode { get => Get("ssl mode", MySqlSslMode.None); set => this["ssl mode"] = value; }

    [MySqlConnectionStringProperty("certificate file", "certificatefile")]
    public string CertificateFile { get => Get<string>("certificate file", null); set => this["certificate file"] = value; }

    [MySqlConnectionStringProperty("certificate password", "certificatepassword")]
    public string CertificatePassword { get => Get<string>("certificate password", null); set => this["certificate password"] = value; }

    [MySqlConnectionStringProperty("certificate store location", "certificatestorelocation")]
    public MySqlCertificateStoreLocation CertificateStoreLocation { get => Get("certificate store location", MySqlCertificateStoreLocation.None); set => this["certificate store location"] = value; }

    [MySqlConnectionStringProperty("certificate thumbprint", "certificatethumbprint")]
    public string CertificateThumbprint { get => Get<string>("certificate thumbprint", null); set => this["certificate thumbprint"] = value; }

    [MySqlConnectionStringProperty("sslca", "ssl-ca")]
    public string SslCa { get => Get<string>("sslca", null); set => this["sslca"] = value; }

    [MySqlConnectionStringProperty("sslcert", "ssl-cert")]
    public string SslCert { get => Get<string>("sslcert", null); set => this["sslcert"] = value; }

    [MySqlConnectionStringProperty("sslkey", "ssl-key")]
    public string SslKey { get => Get<string>("sslkey", null); set => this["sslkey"] = value; }
  }
}
