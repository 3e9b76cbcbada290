/*
 * Manages one client connection and its state. Open loads command interceptors, then gets a
 * driver: it takes over a driver held by the ambient transaction, opens a server from a
 * replication group, or opens the configured server. After that it enlists in the ambient
 * transaction. Close keeps a driver open while a transaction holds it. Every state change goes
 * through SetState, which raises StateChange only when the state actually changes. Commands and
 * transactions call CheckOpen before using the driver.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace MySql.Data.MySqlClient
{
  public sealed class MySqlConnection : DbConnection
  {
    internal Driver driver;
    internal CommandInterceptor commandInterceptor;
    private ProcedureCache procedureCache;
    private MySqlConnectionStringBuilder settings = new MySqlConnectionStringBuilder();
    private ConnectionState state;
    private string database;
    /// <summary>
    /// This counter is shared by all connections, so successive opens rotate through a group's
    /// servers.
    /// </summary>
    private static int nextServer;

    public MySqlConnection() { }

    public MySqlConnection(string connectionString)
    {
      ConnectionString = connectionString;
    }

    internal MySqlConnectionStringBuilder Settings => settings;

    /// <summary>
    /// The cache is created on first use, sized from the settings.
    /// </summary>
    internal ProcedureCache ProcedureCache => procedureCache ??= new ProcedureCache((int)settings.ProcedureCacheSize);

    public override string ConnectionString
    {
      get { return settings.ConnectionString; }
      // Assigning a connection string replaces every earlier setting.
      set { settings = new MySqlConnectionStringBuilder(value); }
    }

    /// <summary>
    /// Gives the database chosen by ChangeDatabase or Open, and before that the configured initial
    /// catalog.
    /// </summary>
    public override string Database => database ?? settings.InitialCatalog;
    public override string DataSource => settings.Server;
    public override string ServerVersion => driver?.Version.ToString();
    public override ConnectionState State => state;

    public override void Open()
    {
      if (state == ConnectionState.Open)
        throw new InvalidOperationException("The connection is already open.");
      SetState(ConnectionState.Connecting);
      // With AutoEnlist off, the ambient transaction is ignored.
      Transaction current = settings.AutoEnlist ? Transaction.Current : null;
      try
      {
        commandInterceptor = null;
        if (!string.IsNullOrEmpty(settings.CommandInterceptors))
        {
          commandInterceptor = new CommandInterceptor(this);
          commandInterceptor.LoadInterceptors(settings.CommandInterceptors);
        }
        // inside a transaction scope, a connection with the same settings takes over the scope's driver once the
        // connection holding it has closed
        Driver shared = current == null ? null : DriverTransactionManager.GetDriverInTransaction(current);
        // The driver is taken only if its connection is not open and has exactly the same
        // connection string.
        if (shared != null && shared.Connection.State != ConnectionState.Open && shared.Connection.ConnectionString == ConnectionString)
        {
          driver = shared;
          driver.Connection = this;
        }
        else
          driver = CreateDriver();
        database = settings.InitialCatalog;
        SetState(ConnectionState.Open);
        if (current != null)
          EnlistTransaction(current);
      }
      catch
      {
        // On failure the connection ends Closed, and a driver held by a transaction stays open.
        Close();
        throw;
      }
    }

    // a server named as a replication group opens the group's servers in turn, skipping those that fail
    private Driver CreateDriver()
    {
      var group = MySqlConfiguration.Settings?.Replication.ServerGroups.FirstOrDefault(g => g.Name == settings.Server);
      if (group == null)
        return Driver.Create(settings, this);
      var servers = group.Servers.ToList();
      // The filter lets failures pass only before attempt number servers.Count, so the last
      // attempt's exception propagates.
      for (int i = 1; ; i++)
      {
        // Masking with int.MaxValue keeps the index non-negative after the counter wraps. With 3
        // servers and the counter at 4, the increment gives 5 and picks server 2.
        var server = servers[(Interlocked.Increment(ref nextServer) & int.MaxValue) % servers.Count];
        try
        {
          // The server's connection string is appended after the connection's own settings.
          return Driver.Create(new MySqlConnectionStringBuilder(settings.ConnectionString + ";" + server.ConnectionString), this);
        }
        catch (MySqlException) when (i < servers.Count) { }
      }
    }

    // the driver stays open while a transaction scope holds it
    public override void Close()
    {
      if (driver != null && driver.CurrentTransaction == null)
        driver.Close();
      driver = null;
      SetState(ConnectionState.Closed);
    }

    public override void ChangeDatabase(string databaseName)
    {
      CheckOpen();
      driver.SetDatabase(databaseName);
      database = databaseName;
    }

    public override void EnlistTransaction(Transaction transaction)
    {
      CheckOpen();
      // Enlisting twice in the same transaction does nothing.
      if (transaction == null || driver.CurrentTransaction == transaction)
        return;
      if (!transaction.EnlistPromotableSinglePhase(new MySqlPromotableTransaction(driver, transaction)))
        throw new NotSupportedException(Resources.DistributedTxnNotSupported);
      driver.CurrentTransaction = transaction;
      // The manager records the driver so a later Open in the same transaction can take it over.
      DriverTransactionManager.SetDriverInTransaction(driver);
    }

    // true while the server answers
    public bool Ping() => state == ConnectionState.Open && driver.Ping();

    public new MySqlTransaction BeginTransaction() => (MySqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      CheckOpen();
      // The isolation level is set before BEGIN so that it applies to this transaction.
      if (isolationLevel != IsolationLevel.Unspecified)
        driver.Execute(IsolationLevelSql(isolationLevel.ToString()));
      driver.Execute("BEGIN");
      return new MySqlTransaction(this, isolationLevel);
    }

    protected override DbCommand CreateDbCommand() => new MySqlCommand(null, this);

    internal static string IsolationLevelSql(string level) =>
      "SET TRANSACTION ISOLATION LEVEL " + Regex.Replace(level, "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant();

    internal void CheckOpen()
    {
      if (state != ConnectionState.Open)
        throw new InvalidOperationException(Resources.ConnectionNotOpen);
    }

    internal void SetState(ConnectionState newState)
    {
      ConnectionState old = state;
      state = newState;
      // Assigning the current state again raises no event.
      if (old != newState)
        OnStateChange(new StateChangeEventArgs(old, newState));
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Close();
      base.Dispose(disposing);
    }
  }
}
