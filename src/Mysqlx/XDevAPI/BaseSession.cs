using Google.Protobuf;
using MySqlX.Failover;
using MySqlX.Sessions;
using MySqlX.XDevAPI.Relational;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using MySql.Data.Common;
using MySql.Data.MySqlClient;
using System.Net.NetworkInformation;

namespace MySqlX.XDevAPI
{
  /// <summary>
  /// Encapsulates an X protocol session.
  /// </summary>
  public abstract class BaseSession : IDisposable
  {
    private InternalSession _internalSession;
    internal QueueTaskScheduler _scheduler = null;
    private string _uri;

    /// <summary>
    /// Gets the client used for this session.
    /// </summary>
    /// <value>The client.</value>
    protected Client _client;

    /// <summary>
    /// Allows tracking of resource usage.
    /// </summary>
    private DateTime _idleSince;
    private DBVersion? _version;
    private int? _preparedStatementsSupported;
    private bool _supportsPreparedStatements;
    private MySqlXConnectionStringBuilder _settings;
    private Schema defaultSchema;
    private Schema currentSchema;
    private bool isDropped;

    internal InternalSession InternalSession => _internalSession;

    internal XInternalSession XSession => (XInternalSession)_internalSession;

    internal XInternalSession InternalConnection => _internalSession as XInternalSession;

    internal DateTime IdleSince
    {
      get { return _idleSince; }
      set { _idleSince = value; }
    }

    internal DBVersion Version
    {
      // Before a version is set, this returns the default DBVersion.
      get { return _version.GetValueOrDefault(); }
    }

    internal int ThreadId
    {
      get { return -1; }
    }

    internal bool SupportsPreparedStatements
    {
      get { return _supportsPreparedStatements; }
      set { _supportsPreparedStatements = value; }
    }

    /// <summary>
    /// Gets the session settings.
    /// </summary>
    /// <value>The connection string.</value>
    public MySqlXConnectionStringBuilder Settings
    {
      get { return _settings; }
      private set { _settings = value; }
    }

    /// <summary>
    /// Gets the current schema for this session.
    /// </summary>
    /// <value>The schema.</value>
    public Schema Schema
    {
      get { return currentSchema; }
      protected set { currentSchema = value; }
    }

    /// <summary>
    /// Gets the default schema for this session.
    /// </summary>
    /// <value>The schema.</value>
    /// <remarks>
    /// The default schema for this session is defined when the session is created.
    /// <see cref="Schema"/>
    /// </remarks>
    public Schema DefaultSchema
    {
      get { return defaultSchema; }
      private set { defaultSchema = value; }
    }

    /// <summary>
    /// Gets the URI string.
    /// </summary>
    /// <value>The URI.</value>
    public string Uri
    {
      get { return _uri; }
    }

    internal BaseSession(string connectionString, Client client = null)
    {
      if (string.IsNullOrWhiteSpace(connectionString))
        throw new ArgumentNullException("Connection string can not be empty.");
      Settings = new MySqlXConnectionStringBuilder(connectionString);

      _client = client;
      Open();
    }

    /// <summary>
    /// Any object is turned into text through ToString. A null argument throws before parsing.
    /// </summary>
    internal BaseSession(object connectionData, Client client = null)
    {
      var connectionString = ParseConnectionData(connectionData.ToString());
      Settings = new MySqlXConnectionStringBuilder(connectionString);

      _client = client;
      Open();
    }

    // the schema named at login is current and the default; several hosts are tried through failover
    private void Open()
    {
      List<XServer> hosts = Regex.Matches(Settings.Server, @"\(address=([^,)]+)(?:,priority=(\d+))?\)|[^,()]+").Select(m => m.Groups[1].Success
        ? ParseServer(m.Groups[1].Value + "," + (m.Groups[2].Success ? m.Groups[2].Value : "-1"), false)
        : ParseServer(m.Value.Contains(':') ? m.Value.Trim() : m.Value.Trim() + ":" + Settings.Port, false)).ToList();
      if (hosts.Count > 1)
      {
        FailoverManager.SetHostList(hosts, hosts.Any(h => h.Priority >= 0) ? FailoverMethod.Priority : FailoverMethod.Sequential);
        _internalSession = FailoverManager.AttemptConnection(Settings.ConnectionString, out string connectionString);
        Settings = new MySqlXConnectionStringBuilder(connectionString);
      }
      else
        _internalSession = InternalSession.GetSession(Settings);
      if (Settings.InitialCatalog.Length > 0)
        DefaultSchema = Schema = new Schema(this, Settings.InitialCatalog, true);
    }

    /// <summary>
    /// This path leaves Settings null; it only wraps an existing internal session.
    /// </summary>
    internal BaseSession(InternalSession internalSession, Client client)
    {
      _internalSession = internalSession;
      _client = client;
    }

    internal BaseSession()
    {

    }

    #region SCHEMA OPERATIONS

    /// <summary>
    /// Drop a schema and all the required elements.
    /// </summary>
    /// <param name="schema"></param>

    public void DropSchema(string schema)
    {
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildDropSchema(schema));
    }

    /// <summary>
    /// Create a new schema by sending the CreateSchema admin command.
    /// </summary>
    /// <param name="schema">A schema name.</param>
    /// <returns>A <see cref="Schema"/> class object with the new schema.</returns>

    public Schema CreateSchema(string schema)
    {
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildCreateSchema(schema));
      // The returned schema is marked as existing without reading it back from the server.
      return new Schema(this, schema, true);
    }

    /// <summary>
    /// Gets a <see cref="Schema"/> class object by processing information stored in the server.
    /// This method queries the schema status to determine if a schema exists and copies
    /// the information if available.
    /// </summary>
    /// <param name="schema">A schema name.</param>
    /// <returns>A <see cref="Schema"/> class object with the requested schema
    /// <see cref="Schema.ExistsInDatabase"/>.</returns>

    public Schema GetSchema(string schema)
    {
      var result = _internalSession.ExecuteRead(StatementBuilder.BuildListSchema(), stmt =>
      {
        var parameter = new MySqlParameter("@schema", schema);
        var p = new MySqlXProtocolParameter(useXProtocol: false);
        if (stmt.Parameters.Contains(parameter.ParameterName))
          p.Add(parameter.ParameterName, parameter.Value);
        else
          stmt.Parameters.Add(parameter);
      });

      Schema schemaObj = null;

      while (result.Read())
      {
        var row = result.GetCurrentRow();

        // Column 1 is read as a byte flag. The first row flagged 1 wins, and its name comes from
        // column 0. An unflagged row leaves a not-existing Schema and reading continues. With no
        // rows the result is null.
        if (row.Values != null && (byte)row.Values[1] == 1)
        {
          schemaObj = new Schema(this, row.Values[0].ToString(), true);
          break;
        }

        schemaObj = new Schema(this, schema, false);
      }

      return schemaObj;
    }

    /// <summary>
    /// Retrieves a list of <see cref="Schema"/> class objects.
    /// </summary>
    /// <returns>A list of schema objects.
    /// <see cref="Schema"/></returns>
    public List<Schema> GetSchemas()
    {
      var schemas = new List<Schema>();

      var result = _internalSession.ExecuteRead(StatementBuilder.BuildGetSchemas(), null);

      while (result.Read())
      {
        var schemaObj = GetSchemaFromRow(result.GetCurrentRow());

        // Only schemas flagged as existing are returned. An empty result gives an empty list.
        if (schemaObj.ExistsInDatabase)
          schemas.Add(schemaObj);
      }

      return schemas;
    }

    #endregion

    #region TRANSACTIONS

    /// <summary>
    /// Starts a transaction context on this session.
    /// </summary>
    public void StartTransaction()
    {
      // Only one transaction per session; a second start throws before anything is sent.
      if (XSession.Transaction != null)
        throw new InvalidOperationException(ResourcesX.CannotNestTransactions);

      XSession.SetState(SessionState.Transacting, false);
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildStartTransaction());
      // Transaction.Current is null when no ambient TransactionScope exists.
      XSession.InnerSession.EnlistedTransaction = System.Transactions.Transaction.Current;
    }

    /// <summary>
    /// Commits all the operations executed after a call to StartTransaction().
    /// </summary>
    public void Commit()
    {
      if (XSession.Transaction == null)
        throw new InvalidOperationException(ResourcesX.NoActiveTransaction);

      // TransactionFinished runs only after the server accepts the commit. If the statement
      // throws, the session still counts as transacting.
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildCommit());
      XSession.TransactionFinished();
    }

    /// <summary>
    /// Discards all changes that have been made since the last commit.
    /// </summary>
    public void Rollback()
    {
      if (XSession.Transaction == null)
        throw new InvalidOperationException(ResourcesX.NoActiveTransaction);

      // As with Commit, a failing rollback leaves the transaction recorded.
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildRollBack());
      XSession.TransactionFinished();
    }

    #endregion

    #region SESSION METHODS

    /// <summary>
    /// Closes the session.
    /// </summary>
    /// <remarks>
    /// <note type="note">Closes the session as soon as any pending result is consumed.</note>
    /// </remarks>
    public void Close()
    {
      // A pooled session is not closed. Any active transaction is rolled back and the idle time
      // stamped before the reset, so the pool gets a clean session. Without pooling options the
      // session is closed.
      if (_client != null)
      {
        if (_client.PoolingOptions != null)
        {
          if (XSession.Transaction!=null && XSession.Transaction.IsActive)
            Rollback();
          IdleSince = DateTime.Now;
          _internalSession.Reset();
          _client.ReleaseSession(this);
        }
        else
          _internalSession.Close();
      }
      else
        _internalSession.Close();
    }

    /// <summary>
    /// Unlike Close, this closes the internal session whether or not pooling is used.
    /// </summary>
    internal void CloseFully()
    {
      if (_internalSession != null)
        _internalSession.Close();
    }

    /// <summary>
    /// Reset session state 
    /// </summary>
    /// <remarks>
    /// Will cause all temp tables, local vars, locks, etc. to be cleaned up and removed.
    /// </remarks>
    internal void Reset()
    {
      if (_internalSession != null)
        _internalSession.Reset();
    }

    #endregion

    #region SAVEPOINTS

    /// <summary>
    /// Creates a savepoint with an auto-generated name.
    /// </summary>
    /// <returns>The name given to the savepoint.</returns>
    public string SetSavepoint()
    {
      // The "N" format gives 32 hex digits without hyphens, so the name is 42 characters long.
      return SetSavepoint("savepoint_" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Creates a savepoint with a specific name.
    /// </summary>
    /// <param name="name">The savepoint name.</param>
    /// <returns>The name given to the savepoint.</returns>
    public string SetSavepoint(string name)
    {
      // Empty or whitespace names are rejected before any statement is sent. Release and
      // RollbackTo do no such check.
      if (string.IsNullOrWhiteSpace(name))
        throw new ArgumentNullException("name");

      _internalSession.ExecuteNonQuery(StatementBuilder.BuildSavepoint(name));
      return name;
    }

    /// <summary>
    /// Releases a savepoint with a specific name.
    /// </summary>
    /// <param name="name">The savepoint name.</param>
    public void ReleaseSavepoint(string name)
    {
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildReleaseSavepoint(name));
    }

    /// <summary>
    /// Rolls the transaction back to a savepoint with a specific name.
    /// </summary>
    /// <param name="name">The savepoint name.</param>
    public void RollbackTo(string name)
    {
      _internalSession.ExecuteNonQuery(StatementBuilder.BuildRollbackToSavepoint(name));
    }

    #endregion

    protected internal string ParseConnectionData(string connectionData)
    {
      string connString = null;
      // Text holding ';' or '=' but no "://" is taken as a key=value connection string. It is
      // returned unchanged and also kept as the Uri.
      if ((connectionData.Contains(";") || connectionData.Contains("=")) && !connectionData.Contains("://"))
      {
        _uri = connectionData;
        return connectionData;
      }

      var prefix = "mysqlx://";
      if (!connectionData.Contains("://"))
        connectionData = prefix + connectionData;

      // a bracketed list of hosts is no URI host: it is taken out here and given as the server
      Match hostList = Regex.Match(connectionData, @"@\[([^\]]*[,(][^\]]*)\]");
      if (hostList.Success)
        connectionData = connectionData.Remove(hostList.Index + 1, hostList.Length - 1).Insert(hostList.Index + 1, "localhost");

      var uri = new Uri(connectionData);
      // An empty user info still splits into one empty element, so a "user id=" entry is always
      // written; "root:pw" gives user id=root and password=pw.
      var userInfo = uri.UserInfo.Split(':');

      // Check if user exists.
      if (userInfo.Length > 0)
        connString = Credential("user id", userInfo[0]);
      // Check if password is included.
      if (userInfo.Length > 1)
        connString += Credential("password", userInfo[1]);
      if (uri.Host != null)
        connString += $"server={(hostList.Success ? $"\"{hostList.Groups[1].Value}\"" : uri.Host)};";
      // A port of -1 means the text named no port and the scheme has no default, so no port key is
      // added.
      if (uri.Port != -1)
        connString += $"port={uri.Port};";

      // Database or Schema included in path.
      if (!string.IsNullOrWhiteSpace(uri.LocalPath))
        connString += $"database={uri.LocalPath.Substring(1)};";

      // Check if there are query parameters and append them to the base connection string.
      if (uri.Query.Length > 0)
        foreach (var p in uri.Query.TrimStart(new char[] { '?' }).Split('&'))
        {
          // Each query pair is split on '='; a pair without '=' gets an empty value. With ssl-mode
          // present, "?ssl-mode=required&sslca=ca.pem" gives
          // "ssl-mode=required;sslca=ca.pem;Certificate Store Location=None;".
          var parameter = (p + "=").Split('=');
          if (uri.Query.Contains("ssl-mode") && (parameter[0] == "sslca" || parameter[0] == "sslcrl" || parameter[0] == "sslcert" || parameter[0] == "sslkey"))
            connString += parameter[0] + "=" + parameter[1] + ";" + "Certificate Store Location=None;";
          else
            connString += parameter[0] + "=" + parameter[1] + ";";
        }

      // Add pipe separators to connection data according to the protocol type.
      if (uri.Scheme != null && uri.Scheme == "mysqlx+pipe")
        connString += "pipe=true;";

      if (connString != null)
        return connString;

      throw new FormatException("Connection data has the wrong format.");
    }

    // a URI's percent-encoded user or password, decoded and quoted where it holds ';' or quotes
    private static string Credential(string key, string value)
    {
      var pair = new StringBuilder();
      DbConnectionStringBuilder.AppendKeyValuePair(pair, key, System.Uri.UnescapeDataString(value));
      return pair + ";";
    }

    private string GetConnectionOptionKeys(string connectionString)
    {
      var cs = new MySqlConnectionStringBuilder(connectionString);
      var keyLists = new List<string[]>();

      foreach (var item in cs.GetType().GetProperties())
      {
        foreach (var attribute in item.GetCustomAttributes(true))
        {
          if (attribute is MySqlConnectionStringPropertyAttribute)
          {
            if (item.GetValue(cs) != null)
              keyLists.Add(((MySqlConnectionStringPropertyAttribute)attribute).keys);
          }
        }
      }

      // Key arrays from every attributed property with a non-null value are flattened, duplicates
      // and empty keys dropped, and joined with commas.
      return string.Join(",", keyLists.SelectMany(s => s).Distinct().Where(c => !String.IsNullOrEmpty(c)));
    }

    /// <summary>
    /// The two defaults are added to a local builder only and never leave this method. The result
    /// is true when either "connectiontimeout" or "usage advisor" is already present, because
    /// DbConnectionStringBuilder keys match case-insensitively.
    /// </summary>
    private bool HasDefaultOptions(string connectionString)
    {
      var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
      List<bool> results = new List<bool>();
      var hasTimeout = false;
      var hasUsageAdvisor = false;

      // check to see if the default options are already set..
      foreach (string item in builder.Keys)
      {
        if (string.Equals(item, "connectiontimeout", StringComparison.OrdinalIgnoreCase))
          hasTimeout = true;

        if (string.Equals(item, "usage advisor", StringComparison.OrdinalIgnoreCase))
          hasUsageAdvisor = true;
      }

      if (hasTimeout == true)
        results.Add(!builder.ContainsKey("connectiontimeout"));
      else
        builder.Add("connectiontimeout", "15");

      if (hasUsageAdvisor == true)
        results.Add(!builder.ContainsKey("usage advisor"));
      else
        builder.Add("usage advisor", "false");

      var hasDefaults = results.Contains(false) ? true : results.Contains(true) && results.Count() > 1 ? true : false;

      return hasDefaults;
    }

    /// <summary>
    /// The server is set first, so a "server" key in options replaces uri.Host.
    /// </summary>
    private string BuildConnectionString(Uri uri, string options, bool includePassword)
    {
      var builder = new DbConnectionStringBuilder();
      builder["server"] = uri.Host;

      // Check if extra arguments are included.
      if (!string.IsNullOrWhiteSpace(options))
      {
        var extra = new DbConnectionStringBuilder { ConnectionString = options };
        foreach (string key in extra.Keys)
          builder[key] = extra[key];
      }

      // The password is always set last.
      if (includePassword)
      {
        // A null value removes the key from the builder. So user info without ':' drops any
        // password that came in through options.
        bool setPass = !string.IsNullOrWhiteSpace(uri.UserInfo) && uri.UserInfo.IndexOf(':') > -1;
        builder["password"] = setPass ? uri.UserInfo.Substring(uri.UserInfo.IndexOf(':') + 1) : null;
      }

      return builder.ConnectionString;
    }

    private string RemoveEmptyOptions(string connectionString)
    {
      var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
      // Keys whose value is null or whitespace are dropped. The result always ends with ';', and
      // empty input gives ";".
      var pairs = builder.Keys.Cast<string>()
                        .Where(key => !string.IsNullOrWhiteSpace(builder[key]?.ToString()))
                        .Select(key => string.Format("{0}={1}", key, builder[key]));
      return string.Join(";", pairs) + ";";
    }

    private int ParseServerNumber(string server, bool secondPart)
    {
      // The bracketed part is removed before splitting, e.g. "[::1]:33060" with secondPart true
      // gives 33060. A non-numeric part makes int.Parse throw.
      return int.Parse(Regex.Replace(server, @"\[.*\]", "").Split(':')[secondPart ? 1 : 0]);
    }

    /// <summary>
    /// Unbracketed input splits on ':' and ','. "host:33060,80" gives host "host", port 33060,
    /// priority 80. In every bracketed branch below, the second element is empty, so the port falls
    /// back to defaultPort. A priority from the text is only used for unbracketed input.
    /// </summary>
    private XServer ParseServer(string server, bool isBracketed, int defaultPort = -1, int defaultPriority = -1)
    {
      var parts = isBracketed ? server.Split(':') : server.Split(new[] { ':', ',' });
      if (isBracketed)
      {
        // Check if IP format is like [XX1.XX2.XX3.XX4]
        if (server.EndsWith("]"))
          parts = new string[] { server, "" };

        else if (server.EndsWith("]:"))
          parts = new string[] { server + ",", "" };

        // Check if IP format is like [XX1.XX2.XX3.XX4]:PORT and automatically add priority to 100
        else if (server.EndsWith("]:" + defaultPort) && defaultPort != -1)
          parts = new string[] { server, "", "100" };

        // Check if IP format is like [XX1.XX2.XX3.XX4]:PORT,Priority
        else if (server.Contains("]:"))
          parts = new string[] { server.Split(',')[0], "", server.Split(',')[1] };

        // Check if IP format is like [XX1.XX2.XX3.XX4],Priority
        else if (server.Contains("],"))
          parts = new string[] { server.Split(',')[0], "", server.Split(',')[1] };
      }
      else if (server.EndsWith($":{defaultPort}") && defaultPort != -1)
        parts = new string[] { server, defaultPriority.ToString() };

      return new XServer(host: parts[0].EndsWith("]") && isBracketed ? parts[0].Replace("[", "").Replace("]", "") : parts[0],
                         port: int.TryParse(parts[1].Trim('[', ']'), out int portOut) ? portOut : defaultPort,
                         priority: parts.Length == 3 && int.TryParse(parts[2].Trim('[', ']'), out int priorityOut) && !isBracketed ? priorityOut : defaultPriority);
    }

    private string GetDefaultOptionKeys(string connectionString)
    {
      var keyLists = new List<string[]>();

      foreach (var item in new MySqlConnectionStringBuilder(null).GetType().GetProperties())
      {
        foreach (var attribute in item.GetCustomAttributes(true))
        {
          if (attribute is MySqlConnectionStringPropertyAttribute)
          {
            // A fresh builder made from null is read, so only properties that have a value by
            // default count.
            if (item.GetValue(new MySqlConnectionStringBuilder(null)) != null)
              keyLists.Add(((MySqlConnectionStringPropertyAttribute)attribute).keys);
          }
        }
      }

      return string.Join(",", keyLists.SelectMany(s => s).Distinct().Where(c => !string.IsNullOrEmpty(c)));
    }

    /// <summary>
    /// IDisposable
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
      // A pooled session goes back to its client, as Close hands it; the client is closed by its own
      // Close or Dispose. Clearing the field makes later calls skip the internal session.
      if (_client?.PoolingOptions != null)
      {
        Close();
        return;
      }
      if (_internalSession != null)
        _internalSession.Dispose();

      _internalSession = null;
    }

    /// <summary>
    /// Closes the session. See Close().
    /// </summary>
    /// <remarks>
    /// <note type="note">Closes the session as soon as any pending result is consumed.</note>
    /// </remarks>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private Schema GetSchemaFromRow(Row row)
    {
      // Here column 1 is read as a byte array, and only its first byte is checked for 1.
      if (((byte[])row.Values[1])[0] == 1)
        return new Schema(this, (string)row.Values[0], true);
      return new Schema(this, (string)row.Values[0], false);
    }
  }
}
