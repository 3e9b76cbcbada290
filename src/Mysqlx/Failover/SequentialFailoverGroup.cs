namespace MySqlX.Failover
{
  internal class SequentialFailoverGroup : FailoverGroup
  {
    int canRetryActiveServer;

    protected internal override void SetInitialActiveServer()
    {
      ActiveHost = Hosts[0];
      ActiveHost.IsActive = true;
    }

    /// <summary>
    /// The host after the active one, which becomes active; null after the last.
    /// </summary>
    protected internal override XServer GetNextHost()
    {
      ActiveHost.IsActive = false;
      int next = Hosts.IndexOf(ActiveHost) + 1;
      ActiveHost = next < Hosts.Count ? Hosts[next] : null;
      if (ActiveHost != null)
        ActiveHost.IsActive = true;
      return ActiveHost;
    }
  }
}
