using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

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

    public MySqlConnection() { }

    public MySqlConnection(string connectionString)
    {
      ConnectionString = connectionString;
    }

    internal MySqlConnectionStringBuilder Settings => settings;

    internal ProcedureCache ProcedureCache => procedureCache ??= new ProcedureCache((int)settings.ProcedureCacheSize);

    public override string ConnectionString
    {
      get { return settings.ConnectionString; }
      set { settings = new MySqlConnectionStringBuilder(value); }
    }

    public override string Database => database ?? settings.InitialCatalog;
    public override string DataSource => settings.Server;
    public override string ServerVersion => driver?.Version.ToString();
    public override ConnectionState State => state;

    public override void Open()
    {
      if (state == ConnectionState.Open)
        throw new InvalidOperationException("The connection is already open.");
      SetState(ConnectionState.Connecting);
      try
      {
        commandInterceptor = null;
        if (!string.IsNullOrEmpty(settings.CommandInterceptors))
        {
          commandInterceptor = new CommandInterceptor(this);
          commandInterceptor.LoadInterceptors(settings.CommandInterceptors);
        }
        driver = Driver.Create(settings, this);
      }
      catch
      {
        SetState(ConnectionState.Closed);
        throw;
      }
      database = settings.InitialCatalog;
      SetState(ConnectionState.Open);
    }

    public override void Close()
    {
      if (driver != null && state == ConnectionState.Open)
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

    // true while the server answers
    public bool Ping() => state == ConnectionState.Open && driver.Ping();

    public new MySqlTransaction BeginTransaction() => (MySqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      CheckOpen();
      if (isolationLevel != IsolationLevel.Unspecified)
        Execute("SET TRANSACTION ISOLATION LEVEL " + Regex.Replace(isolationLevel.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant());
      Execute("BEGIN");
      return new MySqlTransaction(this, isolationLevel);
    }

    public new MySqlCommand CreateCommand() => new MySqlCommand(null, this);

    protected override DbCommand CreateDbCommand() => CreateCommand();

    internal void Execute(string sql) => new MySqlCommand(sql, this).ExecuteNonQuery();

    internal void CheckOpen()
    {
      if (state != ConnectionState.Open)
        throw new InvalidOperationException(Resources.ConnectionNotOpen);
    }

    internal void SetState(ConnectionState newState)
    {
      ConnectionState old = state;
      state = newState;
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
