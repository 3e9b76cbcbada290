/*
 * Ends a connection's transaction at most once by sending COMMIT or ROLLBACK through its driver. A
 * second end throws, and disposing an unfinished transaction on an open connection rolls it back.
 */
using System;
using System.Data;
using System.Data.Common;

namespace MySql.Data.MySqlClient
{
  public sealed class MySqlTransaction : DbTransaction
  {
    private readonly MySqlConnection connection;
    private readonly IsolationLevel isolationLevel;
    private bool open = true;

    internal MySqlTransaction(MySqlConnection connection, IsolationLevel isolationLevel)
    {
      this.connection = connection;
      this.isolationLevel = isolationLevel;
    }

    public new MySqlConnection Connection => connection;
    protected override DbConnection DbConnection => connection;
    public override IsolationLevel IsolationLevel => isolationLevel;

    public override void Commit() => End("COMMIT");

    public override void Rollback() => End("ROLLBACK");

    private void End(string sql)
    {
      if (!open)
        throw new InvalidOperationException(Resources.TransactionNotActive);
      connection.driver.Execute(sql);
      // Cleared only after Execute returns, so a failed COMMIT leaves the transaction open and
      // Dispose still tries a ROLLBACK.
      open = false;
    }

    // a transaction left open is rolled back
    protected override void Dispose(bool disposing)
    {
      if (disposing && open && connection.State == ConnectionState.Open)
        Rollback();
      base.Dispose(disposing);
    }
  }
}
