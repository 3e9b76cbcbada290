using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using MySqlX.Failover;
using MySqlX.XDevAPI;
using Xunit;

namespace MySql.Data.Tests
{
  // against the X protocol stand-in
  public class PoolingAndFailoverTests
  {
    [Fact]
    public void PoolsSessionsUpToMaxSize()
    {
      Client client = MySQLX.GetClient(XDevApiTests.Uri, new { pooling = new { enabled = true, maxSize = 2, queueTimeout = 1 } });
      Session first = client.GetSession(), second = client.GetSession();
      first.SQL("SET @kept = 1").Execute();
      Assert.Throws<TimeoutException>(() => client.GetSession());
      first.Dispose();
      first.Dispose();
      Session third = client.GetSession();
      Assert.Same(first, third);
      Assert.Throws<TimeoutException>(() => client.GetSession());
      Assert.Null(third.SQL("SELECT @kept").Execute().FetchOne()[0]);
      client.Close();
      Assert.True(second.InternalClosed && third.InternalClosed);

      Client plain = MySQLX.GetClient(XDevApiTests.Uri, "{ \"pooling\": { \"enabled\": false } }");
      Session a = plain.GetSession(), b = plain.GetSession();
      Assert.NotSame(a, b);
      a.Close();
      Assert.True(a.InternalClosed);

      // callers at the same time share at most maxSize sessions
      Client busy = MySQLX.GetClient(XDevApiTests.Uri, new { pooling = new { enabled = true, maxSize = 2, queueTimeout = 10 } });
      var sessions = new ConcurrentDictionary<Session, bool>();
      Task.WaitAll(Enumerable.Range(0, 8).Select(_ => Task.Factory.StartNew(() =>
      {
        Session session = busy.GetSession();
        sessions[session] = true;
        Thread.Sleep(50);
        session.Close();
      }, TaskCreationOptions.LongRunning)).ToArray());
      Assert.InRange(sessions.Count, 1, 2);
      busy.Close();
    }

    [Fact]
    public void FailsOverToTheNextHost()
    {
      using (Session session = MySQLX.GetSession("mysqlx://test:test@[127.0.0.1:1,localhost:33060,127.0.0.1:33060]/test"))
        Assert.Equal(("localhost", 33060u), (session.Settings.Server, session.Settings.Port));
      using (Session session = MySQLX.GetSession("mysqlx://test:test@[(address=127.0.0.1:33060,priority=10),(address=127.0.0.1:1,priority=100),(address=localhost:33060,priority=90)]"))
        Assert.Equal("localhost", session.Settings.Server);
      using (Session session = MySQLX.GetSession("server=127.0.0.1:1,127.0.0.1:33060;user id=test;password=test"))
        Assert.Equal(1L, session.SQL("SELECT 1").Execute().FetchOne()[0] is long l ? l : 0);
      Assert.Equal(1042, Assert.Throws<MySqlException>(() => MySQLX.GetSession("mysqlx://test:test@[127.0.0.1:1,127.0.0.1:2]")).Number);
    }

    private class Data : BaseSession { }

    [Theory]
    [InlineData("host:33061", false, "host", 33061, -1)]
    [InlineData("host:33061,80", false, "host", 33061, 80)]
    [InlineData("[::1]", true, "::1", 33060, -1)]
    [InlineData("[::1]:33060", true, "[::1]:33060", 33060, -1)]
    public void ParsesServers(string server, bool bracketed, string host, int port, int priority)
    {
      var parse = typeof(BaseSession).GetMethod("ParseServer", BindingFlags.NonPublic | BindingFlags.Instance);
      var parsed = (XServer)parse.Invoke(new Data(), new object[] { server, bracketed, 33060, -1 });
      Assert.Equal((host, port, priority), (parsed.Host, parsed.Port, parsed.Priority));
    }
  }
}
