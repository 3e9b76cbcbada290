using System;
using System.Data;
using System.Data.Common;

namespace MySql.Data.MySqlClient
{
  public sealed class MySqlCommand : DbCommand
  {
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

    public override void Prepare() { }

    protected override DbParameter CreateDbParameter() => new MySqlParameter();

    public new MySqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new MySqlDataReader ExecuteReader(CommandBehavior behavior) => (MySqlDataReader)ExecuteDbDataReader(behavior);

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
      if (Connection == null)
        throw new InvalidOperationException(Resources.ConnectionNotOpen);
      Connection.CheckOpen();
      LastInsertedId = -1;
      var statement = new Statement(this, CommandText);
      statement.Execute();
      var reader = new MySqlDataReader(this, statement);
      reader.NextResult();
      return reader;
    }

    public override int ExecuteNonQuery()
    {
      using (MySqlDataReader reader = ExecuteReader())
      {
        reader.Close();
        return reader.RecordsAffected;
      }
    }

    public override object ExecuteScalar()
    {
      using (MySqlDataReader reader = ExecuteReader())
        return reader.Read() ? reader.GetValue(0) : null;
    }
  }
}
