using System;
using System.Data;
using System.Transactions;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// A driver's part in a System.Transactions transaction: the server transaction begins at enlistment and ends
  /// with the scope. Promotion to a distributed transaction is not supported.
  /// </summary>
  internal sealed class MySqlPromotableTransaction : IPromotableSinglePhaseNotification
  {
    private readonly Driver driver;
    private readonly Transaction transaction;

    public MySqlPromotableTransaction(Driver driver, Transaction transaction)
    {
      this.driver = driver;
      this.transaction = transaction;
    }

    public void Initialize()
    {
      driver.Execute(MySqlConnection.IsolationLevelSql(transaction.IsolationLevel.ToString()));
      driver.Execute("BEGIN");
    }

    public void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
    {
      driver.Execute("COMMIT");
      End();
      singlePhaseEnlistment.Committed();
    }

    public void Rollback(SinglePhaseEnlistment singlePhaseEnlistment)
    {
      driver.Execute("ROLLBACK");
      End();
      singlePhaseEnlistment.Aborted();
    }

    public byte[] Promote() => throw new NotSupportedException(Resources.DistributedTxnNotSupported);

    // the driver closes here when no open connection uses it any more
    private void End()
    {
      DriverTransactionManager.RemoveDriverInTransaction(transaction);
      driver.CurrentTransaction = null;
      if (driver.Connection.State != ConnectionState.Open)
        driver.Close();
    }
  }
}
