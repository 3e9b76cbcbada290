/*
 * One failover host, with its name, port and priority fixed at construction and an active flag
 * that the failover group turns on and off as it moves between hosts.
 */
namespace MySqlX.Failover
{
  internal class XServer
  {
    private bool _isActive;

    internal string Host { get; private set; }

    /// <summary>
    /// A port of zero or less keeps the connection string's own port.
    /// </summary>
    internal int Port { get; private set; }

    internal int Priority { get; private set; }

    internal bool IsActive
    {
      get => _isActive;
      set => _isActive = value;
    }

    internal XServer(string host, int port, int priority)
    {
      Host = host;
      Port = port;
      Priority = priority;
    }
  }
}
