/*
 * Runs SQL text or a stored procedure on an open connection. Every execute path goes through Run
 * unless a command interceptor on the connection handles the call itself. Run uses the prepared
 * statement if Prepare has created one, and otherwise builds a fresh statement, executes it and
 * returns a reader already positioned on its first result. ExecuteNonQuery and ExecuteScalar are
 * built on top of that reader.
 */
using System;
using System.Data;
using System.Data.Common;

namespace MySql.Data.MySqlClient
{
  public sealed class MySqlCommand : DbCommand
  {
    private PreparableStatement preparedStatement;
    public MySqlCommand() { }

    public MySqlCommand(string commandText, MySqlConnection connection)
    {
      CommandText = commandText;
      Connection = connection;
    }

    public override string CommandText { get; set; }
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new MySqlConnection Connection { get; set; }
    public new MySqlParameterCollection Parameters { get; } = new MySqlParameterCollection();
    public new MySqlTransaction Transaction { get; set; }

    // the id the server gave the row this command inserted last, or -1
    public long LastInsertedId { get; internal set; } = -1;

    protected override DbConnection DbConnection
    {
      get { return Connection; }
      set { Connection = (MySqlConnection)value; }
    }

    protected override DbParameterCollection DbParameterCollection => Parameters;

    protected override DbTransaction DbTransaction
    {
      get { return Transaction; }
      set { Transaction = (MySqlTransaction)value; }
    }

    public override void Cancel() => throw new NotSupportedException();

    // the command runs as a server-side prepared statement from now on
    public override void Prepare()
    {
      if (Connection == null)
        throw new InvalidOperationException(Resources.ConnectionNotOpen);
      Connection.CheckOpen();
      // Preparing again closes the earlier server statement before replacing it.
      preparedStatement?.CloseStatement();
      preparedStatement = new PreparableStatement(this, CommandText);
      preparedStatement.Prepare();
    }

    protected override void Dispose(bool disposing)
    {
      // The server statement is closed only while the connection is still open.
      if (disposing && preparedStatement != null && Connection?.State == ConnectionState.Open)
        preparedStatement.CloseStatement();
      base.Dispose(disposing);
    }

    protected override DbParameter CreateDbParameter() => new MySqlParameter();

    public new MySqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new MySqlDataReader ExecuteReader(CommandBehavior behavior) => (MySqlDataReader)ExecuteDbDataReader(behavior);

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
      MySqlDataReader reader = null;
      // An interceptor returning false supplies the reader itself. With no connection or
      // interceptor the comparison is null, not false, so Run proceeds.
      if (Connection?.commandInterceptor?.ExecuteReader(CommandText, behavior, ref reader) == false)
        return reader;
      return Run();
    }

    private MySqlDataReader Run()
    {
      if (Connection == null)
        throw new InvalidOperationException(Resources.ConnectionNotOpen);
      Connection.CheckOpen();
      // The reset keeps a run from reporting an id left over from an earlier one.
      LastInsertedId = -1;
      // Once prepared, the command reuses the prepared statement and ignores CommandType.
      Statement statement = preparedStatement ??
        (CommandType == CommandType.StoredProcedure ? new StoredProcedure(this, CommandText) : new Statement(this, CommandText));
      statement.Execute();
      var reader = new MySqlDataReader(this, statement);
      // Moving to the first result lets callers call Read at once.
      reader.NextResult();
      return reader;
    }

    public override int ExecuteNonQuery()
    {
      int rows = 0;
      if (Connection?.commandInterceptor?.ExecuteNonQuery(CommandText, ref rows) == false)
        return rows;
      using (MySqlDataReader reader = Run())
      {
        reader.Close();
        return reader.RecordsAffected;
      }
    }

    public override object ExecuteScalar()
    {
      object value = null;
      if (Connection?.commandInterceptor?.ExecuteScalar(CommandText, ref value) == false)
        return value;
      using (MySqlDataReader reader = Run())
        return reader.Read() ? reader.GetValue(0) : null;
    }
  }
}
