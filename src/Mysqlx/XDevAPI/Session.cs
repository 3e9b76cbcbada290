using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using MySqlX.Common;
using MySqlX.Sessions;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.XDevAPI
{
  /// <summary>
  /// Opens sessions to a server with the X protocol.
  /// </summary>
  public static class MySQLX
  {
    /// <summary>
    /// Opens a session from a URI (mysqlx://user:password@host:port/schema), a connection string, or an
    /// anonymous object whose properties are the connection options.
    /// </summary>
    public static Session GetSession(object connectionData)
    {
      return new Session(connectionData as string ?? Tools.ToConnectionString(connectionData));
    }

    /// <summary>
    /// A client that pools sessions; its options are JSON text or an object, as { pooling = { maxSize = 2 } }.
    /// </summary>
    public static Client GetClient(object connectionData, object connectionOptions)
    {
      return new Client(connectionData as string ?? Tools.ToConnectionString(connectionData),
        connectionOptions as string ?? (object)Tools.GetDictionaryFromAnonymous(connectionOptions));
    }
  }

  public class Session : BaseSession
  {
    internal Session(object connectionData, Client client = null) : base(connectionData, client) { }

    public SqlStatement SQL(string sql) => new SqlStatement(this, sql);

    internal SqlResult SQL(SqlStatement statement) => XSession.ExecuteSql(statement.SQL, statement.parameters);

    // the pool's idle limit applies to the session's connection
    internal Client Client
    {
      get { return _client; }
      set
      {
        _client = value;
        InternalConnection.IdleTimeout = value?.PoolingOptions?.MaxIdleTime ?? 0;
      }
    }

    internal bool InternalClosed => InternalConnection == null || InternalConnection.IsClosed;

    // a session closed for good is not handed back to its pool
    internal void Close(bool returnToPool)
    {
      if (returnToPool)
        Close();
      else
        CloseFully();
    }

    internal static Client.ConnectionOptions ParseConnectionString(string options) => Client.ParseJson(options);
  }

  public class Schema
  {
    internal Schema(BaseSession session, string name, bool existsInDatabase)
    {
      Session = session;
      Name = name;
      ExistsInDatabase = existsInDatabase;
    }

    public BaseSession Session { get; }
    public string Name { get; }

    // as the server answered when the schema was read or made
    public bool ExistsInDatabase { get; }

    public Collection CreateCollection(string collection)
    {
      Session.XSession.ExecuteAdmin("create_collection", Name, collection);
      return GetCollection(collection);
    }

    public Collection GetCollection(string collection) => new Collection { Schema = this, Name = collection };

    // by name
    public Dictionary<string, Collection> GetCollections() =>
      Objects().Where(o => o.type == "COLLECTION").ToDictionary(o => o.name, o => GetCollection(o.name));

    public void DropCollection(string collection) => Session.XSession.ExecuteAdmin("drop_collection", Name, collection);

    public Table GetTable(string table) => new Table { Schema = this, Name = table, IsView = Objects().Contains((table, "VIEW")) };

    // tables and views
    public List<Table> GetTables() =>
      Objects().Where(o => o.type != "COLLECTION").Select(o => new Table { Schema = this, Name = o.name, IsView = o.type == "VIEW" }).ToList();

    // the schema's objects and their types: COLLECTION, TABLE or VIEW
    private IEnumerable<(string name, string type)> Objects() =>
      Session.XSession.ExecuteAdmin("list_objects", Name).FetchAll().Select(row => ((string)row["name"], (string)row["type"]));
  }

  public sealed class MySqlXConnectionStringBuilder : MySqlConnectionStringBuilder
  {
    public MySqlXConnectionStringBuilder(string connectionString) : base(connectionString) { }

    // 33060 unless given
    public new uint Port => ContainsKey("port") ? base.Port : 33060;
  }

  /// <summary>
  /// Parameter values by name.
  /// </summary>
  internal class MySqlXProtocolParameter : Dictionary<string, object>
  {
    public MySqlXProtocolParameter(bool useXProtocol)
    {
      UseXProtocol = useXProtocol;
    }

    public bool UseXProtocol { get; }
  }
}
