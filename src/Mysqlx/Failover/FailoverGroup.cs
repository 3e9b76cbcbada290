using System.Collections.Generic;

namespace MySqlX.Failover
{
  internal enum FailoverMethod
  {
    Sequential,
    Priority
  }

  /// <summary>
  /// The hosts a session may open on, and the order in which they are tried.
  /// </summary>
  internal abstract class FailoverGroup
  {
    protected internal List<XServer> Hosts { get; set; }

    protected internal XServer ActiveHost { get; set; }

    protected internal abstract void SetInitialActiveServer();

    protected internal abstract XServer GetNextHost();
  }
}
