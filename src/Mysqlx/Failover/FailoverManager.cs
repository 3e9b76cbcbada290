using Mysqlx;
using Mysqlx.Connection;
using Mysqlx.Crud;
using Mysqlx.Notice;
using Mysqlx.Session;
using Mysqlx.Sql;
using MySqlX.Sessions;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI;

namespace MySqlX.Failover
{
  internal static class FailoverManager
  {
    internal static FailoverGroup FailoverGroup { get; private set; }

    internal static void Reset()
    {
      FailoverGroup = null;
    }

    // by priority, the hosts go highest first
    internal static void SetHostList(List<XServer> hostList, FailoverMethod failoverMethod)
    {
      if (failoverMethod == FailoverMethod.Priority)
        hostList = hostList.OrderByDescending(h => h.Priority).ToList();
      FailoverGroup = new SequentialFailoverGroup { Hosts = hostList };
      FailoverGroup.SetInitialActiveServer();
    }

    /// <summary>
    /// Opens a session on the first host that answers, in the group's order, and gives the connection string
    /// it used; a host that cannot be reached is skipped.
    /// </summary>
    internal static InternalSession AttemptConnection(string originalConnectionString, out string connectionString)
    {
      MySqlException last = null;
      for (XServer host = FailoverGroup.ActiveHost; host != null; host = FailoverGroup.GetNextHost())
      {
        var settings = new MySqlXConnectionStringBuilder(originalConnectionString) { Server = host.Host };
        if (host.Port > 0)
          settings["port"] = host.Port;
        try
        {
          InternalSession session = InternalSession.GetSession(settings);
          connectionString = settings.ConnectionString;
          return session;
        }
        catch (MySqlException ex) when (ex.Number == 1042)
        {
          last = ex;
        }
      }
      throw new MySqlException("Unable to connect to any of the hosts given.", 1042, last);
    }
  }
}
