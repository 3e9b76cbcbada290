/*
 * Wraps one server connection behind a protocol handler, which is always a NativeDriver. Create
 * opens the handler and authenticates before returning, so any driver it returns is ready for
 * commands. Most members pass straight through to the handler. Execute builds a query packet,
 * sends it and reads its result, and BeginDbTransaction on the connection relies on it for BEGIN
 * and isolation statements. Connection and CurrentTransaction are what allow a driver to move
 * between connections inside a transaction scope.
 */
using System.Data;
using System.Text;
using System.Transactions;
using MySql.Data.Common;
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// The commands a protocol handler carries out for a <see cref="Driver"/>.
  /// </summary>
  internal interface IDriver
  {
    DBVersion Version { get; }
    ServerStatusFlags ServerStatus { get; }
    int WarningCount { get; }
    void Open();
    void Authenticate(string authMethod, bool reset);
    void SendQuery(MySqlPacket queryPacket);
    int ReadResult(ref ulong affectedRows, ref long lastInsertId);
    void GetColumnsData(MySqlField[] columns);
    bool FetchDataRow(int statementId, int columns);
    IMySqlValue ReadColumnValue(int index, MySqlField field, IMySqlValue valObject);
    int PrepareStatement(string sql, ref MySqlField[] parameters);
    void ExecuteStatement(MySqlPacket packetToExecute);
    void CloseStatement(int statementId);
    void SetDatabase(string dbName);
    bool Ping();
    void Close(bool isOpen);
  }

  /// <summary>
  /// One server connection: opens and authenticates it, and carries a connection's commands to it.
  /// </summary>
  internal class Driver
  {
    private readonly IDriver handler;
    internal long lastInsertId;

    private Driver(MySqlConnectionStringBuilder settings, MySqlConnection connection)
    {
      Settings = settings;
      Connection = connection;
      // Each call made through this driver goes to this handler, and the handler receives the
      // driver itself.
      handler = new NativeDriver(this);
    }

    public MySqlConnectionStringBuilder Settings { get; }

    // the connection using this driver; another one may take it over inside a transaction scope
    public MySqlConnection Connection { get; set; }

    /// <summary>
    /// Every packet this driver builds is encoded as UTF-8.
    /// </summary>
    public Encoding Encoding => Encoding.UTF8;

    public string PluginAuthenticationName { get; set; }

    public Transaction CurrentTransaction { get; set; }

    public bool HasWarnings => handler.WarningCount > 0;

    public DBVersion Version => handler.Version;

    public bool HasMoreResults => (handler.ServerStatus & ServerStatusFlags.MoreResults) != 0;

    public static Driver Create(MySqlConnectionStringBuilder settings, MySqlConnection connection)
    {
      var driver = new Driver(settings, connection);
      driver.handler.Open();
      // If authentication fails, the handler is closed before the exception propagates. A failure
      // inside Open propagates without that Close.
      try
      {
        driver.handler.Authenticate(null, false);
      }
      catch
      {
        driver.Close();
        throw;
      }
      return driver;
    }

    /// <summary>
    /// The state goes to whichever connection holds the driver at the time, and that may have
    /// changed since Create.
    /// </summary>
    public void SetConnectionState(ConnectionState state) => Connection.SetState(state);

    // COM_RESET_CONNECTION
    public MySqlPacket CreateAuthResetPacket()
    {
      var packet = new MySqlPacket(Encoding);
      packet.WriteByte(0x1f);
      return packet;
    }

    public void SendQuery(MySqlPacket packet) => handler.SendQuery(packet);

    // runs a statement that returns no rows
    public void Execute(string sql)
    {
      var packet = new MySqlPacket(Encoding);
      // The command byte comes first, then the SQL without a terminator.
      packet.WriteByte(0x03);
      packet.WriteStringNoNull(sql);
      SendQuery(packet);
      ulong affected = 0;
      long insertedId = 0;
      // The reply is read before returning, and its row count and insert id are discarded.
      ReadResult(ref affected, ref insertedId);
    }

    public int ReadResult(ref ulong affectedRows, ref long insertedId) => handler.ReadResult(ref affectedRows, ref insertedId);

    public MySqlField[] GetColumns(int count)
    {
      // The handler fills an array of exactly count fields, so count must match the column count
      // the server announced.
      var fields = new MySqlField[count];
      handler.GetColumnsData(fields);
      return fields;
    }

    public bool FetchDataRow(int statementId, int columns) => handler.FetchDataRow(statementId, columns);

    public IMySqlValue ReadColumnValue(int index, MySqlField field, IMySqlValue value) => handler.ReadColumnValue(index, field, value);

    public int PrepareStatement(string sql, ref MySqlField[] parameters) => handler.PrepareStatement(sql, ref parameters);

    public void ExecuteStatement(MySqlPacket packet) => handler.ExecuteStatement(packet);

    public void CloseStatement(int statementId) => handler.CloseStatement(statementId);

    public void SetDatabase(string database) => handler.SetDatabase(database);

    public bool Ping() => handler.Ping();

    public void Close() => handler.Close(true);
  }
}
