using Mysqlx;
using Mysqlx.Connection;
using Mysqlx.Crud;
using Mysqlx.Notice;
using Mysqlx.Session;
using Mysqlx.Sql;
using MySqlX.Sessions;
using System.Collections.Generic;

namespace MySqlX.Failover
{
  internal static class FailoverManager
  {
    internal static FailoverGroup FailoverGroup { get; private set; }

    internal static void Reset()
    {
    }

    internal static void SetHostList(List<XServer> hostList, FailoverMethod failoverMethod)
    {
    }

    /// <summary>
    /// Sets the out string to empty and returns null; the original connection string is never read.
    /// </summary>
    internal static InternalSession AttemptConnection(string originalConnectionString, out string connectionString)
    {
      connectionString = string.Empty;
      return null;
    }
  }
}
