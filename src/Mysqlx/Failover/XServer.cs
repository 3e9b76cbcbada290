namespace MySqlX.Failover
{
  internal class XServer
  {
    private bool _isActive;

    internal string Host { get; private set; }

    internal int Port { get; private set; }

    internal int Priority { get; private set; }

    internal bool IsActive
    {
      get => _isActive;
      set => _isActive = value;
    }

    /// <summary>
    /// Arguments are not stored: Host stays null, and Port and Priority stay zero.
    /// </summary>
    internal XServer(string host, int port, int priority)
    {
    }
  }
}
