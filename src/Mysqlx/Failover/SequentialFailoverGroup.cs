namespace MySqlX.Failover
{
  internal class SequentialFailoverGroup : FailoverGroup
  {
    int canRetryActiveServer;

    protected internal override void SetInitialActiveServer()
    {
    }

    /// <summary>
    /// Returns null, so callers get no next host to try.
    /// </summary>
    protected internal override XServer GetNextHost()
    {
      return null;
    }
  }
}
