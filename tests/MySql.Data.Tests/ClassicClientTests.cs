using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using MySql.Data.MySqlClient;
using Xunit;

namespace MySql.Data.Tests
{
  // against the MariaDB that tests/servers.sh starts
  public class ClassicClientTests
  {
    internal const string ConnectionString = "server=127.0.0.1;user id=test;password=test;database=test";

    internal static MySqlConnection Open(string connectionString = ConnectionString)
    {
      var connection = new MySqlConnection(connectionString);
      connection.Open();
      return connection;
    }

    private static object Scalar(MySqlConnection connection, string sql) => new MySqlCommand(sql, connection).ExecuteScalar();

    [Fact]
    public void OpensOverTcpPastADownHostAndCloses()
    {
      var connection = Open("server=127.0.0.1:1,127.0.0.1;user id=test;password=test;database=mysql;connection timeout=5;keepalive=10");
      Assert.Equal(ConnectionState.Open, connection.State);
      Assert.Equal("mysql", Scalar(connection, "SELECT DATABASE()"));
      connection.Close();
      Assert.Equal(ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void OpensOverUnixSocket()
    {
      using var connection = Open("server=/tmp/mysql.sock;user id=test;password=test");
      Assert.Equal("test@localhost", Scalar(connection, "SELECT USER()"));
    }

    [Fact]
    public void OpensOverNamedPipe()
    {
      using var connection = Open("server=.;protocol=pipe;pipe=mysqlpipe;user id=test;password=test");
      Assert.Equal(1L, Scalar(connection, "SELECT 1"));
    }

    [Fact]
    public void RunsNonQueryScalarAndReader()
    {
      using var connection = Open();
      var command = new MySqlCommand("CREATE TEMPORARY TABLE t (id BIGINT AUTO_INCREMENT PRIMARY KEY, f FLOAT, s TEXT)", connection);
      command.ExecuteNonQuery();
      command.CommandText = "INSERT INTO t (f, s) VALUES (1.5, 'one'), (NULL, NULL)";
      Assert.Equal(2, command.ExecuteNonQuery());
      Assert.Equal(1, command.LastInsertedId);
      Assert.Equal(2L, Scalar(connection, "SELECT COUNT(*) FROM t"));

      using var reader = new MySqlCommand("SELECT id, f, s FROM t ORDER BY id; SELECT 'next' AS n", connection).ExecuteReader();
      Assert.Equal(3, reader.FieldCount);
      Assert.Equal("s", reader.GetName(2));
      Assert.Equal(1, reader.GetOrdinal("F"));
      Assert.True(reader.Read());
      Assert.True(reader.HasRows);
      Assert.Equal(1L, reader.GetValue(0));
      Assert.Equal(1.5f, reader.GetValue(1));
      Assert.Equal("one", reader["s"]);
      Assert.True(reader.Read());
      Assert.True(reader.IsDBNull(1));
      Assert.Equal(DBNull.Value, reader.GetValue(2));
      Assert.False(reader.Read());
      Assert.True(reader.NextResult());
      Assert.True(reader.Read());
      Assert.Equal("next", reader.GetString(0));
      Assert.False(reader.NextResult());
    }

    [Fact]
    public void BindsParameters()
    {
      using var connection = Open();
      var command = new MySqlCommand("SELECT CONCAT(@text, '@text ?'), @big + 1, @f, @none IS NULL -- @text", connection);
      command.Parameters.Add(new MySqlParameter("@text", "O'Brien \\ \"x\""));
      command.Parameters.Add(new MySqlParameter("big", 9007199254740993L));
      command.Parameters.Add(new MySqlParameter("@f", 0.25f));
      command.Parameters.Add(new MySqlParameter("@none", null));
      using var reader = command.ExecuteReader();
      Assert.True(reader.Read());
      Assert.Equal("O'Brien \\ \"x\"@text ?", reader.GetString(0));
      Assert.Equal(9007199254740994L, reader.GetInt64(1));
      Assert.Equal(0.25, reader.GetDouble(2));
      Assert.Equal(1L, reader.GetValue(3));
    }

    [Fact]
    public void StoresDateTimeTimeAndNumberParametersInAnyCulture()
    {
      var culture = CultureInfo.CurrentCulture;
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        using var connection = Open();
        new MySqlCommand("CREATE TEMPORARY TABLE p (dt DATETIME(6), tm TIME(6), d DOUBLE, m DECIMAL(8,3))", connection).ExecuteNonQuery();
        foreach (bool prepare in new[] { false, true })
        {
          var command = new MySqlCommand("INSERT INTO p VALUES (@dt, @tm, @d, @m)", connection);
          foreach (var (name, value) in new (string, object)[] {
            ("@dt", new DateTime(2024, 2, 29, 13, 45, 56).AddTicks(1234560)), ("@tm", -new TimeSpan(1, 2, 3, 4, 500)), ("@d", 1.5), ("@m", 2.25m) })
            command.Parameters.Add(new MySqlParameter(name, value));
          if (prepare)
            command.Prepare();
          command.ExecuteNonQuery();
        }
        Assert.Equal("2 2024-02-29 13:45:56.123456 -26:03:04.500000 1.5 2.250",
          Scalar(connection, "SELECT CONCAT_WS(' ', COUNT(*), dt, tm, d, m) FROM p GROUP BY dt, tm, d, m"));
      }
      finally
      {
        CultureInfo.CurrentCulture = culture;
      }
    }

    [Fact]
    public void ChangesDatabaseAndPings()
    {
      using var connection = Open();
      connection.ChangeDatabase("mysql");
      Assert.Equal("mysql", connection.Database);
      Assert.Equal("mysql", Scalar(connection, "SELECT DATABASE()"));
      Assert.True(connection.Ping());
      Assert.Equal(1L, Scalar(connection, "SELECT 1"));
      connection.Close();
      Assert.False(connection.Ping());
    }

    [Fact]
    public void ResetsTheSessionAndReadsOkStatus()
    {
      using var connection = Open();
      var native = (NativeDriver)typeof(Driver).GetField("handler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection.driver);
      Assert.Equal(ClientFlags.FOUND_ROWS, native.Flags & ClientFlags.FOUND_ROWS);
      Scalar(connection, "SET @v = 1");
      native.Reset();
      Assert.Equal(DBNull.Value, Scalar(connection, "SELECT @v"));
      var begin = new MySqlPacket(Encoding.UTF8);
      begin.WriteByte(0x03);
      begin.WriteStringNoNull("BEGIN");
      native.SendQuery(begin);
      int affected = -1;
      long insertedId = -1;
      Assert.Equal(0, native.GetResult(ref affected, ref insertedId));
      Assert.Equal(ServerStatusFlags.InTransaction, native.ServerStatus & ServerStatusFlags.InTransaction);
    }

    [Fact]
    public void RaisesServerAndNetworkErrors()
    {
      var denied = Assert.Throws<MySqlException>(() => Open("server=127.0.0.1;user id=test;password=wrong"));
      Assert.Equal(1045, denied.Number);
      Assert.Equal(1045u, denied.Code);
      Assert.Equal("28000", denied.SqlState);
      Assert.False(denied.IsFatal);

      using var connection = Open();
      var syntax = Assert.Throws<MySqlException>(() => Scalar(connection, "SELEC 1"));
      Assert.Equal(1064, syntax.Number);
      Assert.Equal("42000", syntax.SqlState);
      // an error after a first result set ends the results
      Assert.Throws<MySqlException>(() => Scalar(connection, "SELECT 1; SELEC 2"));
      Assert.Equal(1L, Scalar(connection, "SELECT 1"));

      var unreachable = Assert.Throws<MySqlException>(() => Open("server=127.0.0.1;port=1;user id=test;password=test"));
      Assert.Equal(1042, unreachable.Number);
    }

    [Fact]
    public void CommitsAndRollsBack()
    {
      using var connection = Open();
      new MySqlCommand("CREATE TEMPORARY TABLE t (n INT) ENGINE=InnoDB", connection).ExecuteNonQuery();
      using (var transaction = connection.BeginTransaction())
      {
        new MySqlCommand("INSERT INTO t VALUES (1)", connection).ExecuteNonQuery();
        transaction.Commit();
      }
      using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
      {
        new MySqlCommand("INSERT INTO t VALUES (2)", connection).ExecuteNonQuery();
        transaction.Rollback();
        Assert.Throws<InvalidOperationException>(() => transaction.Commit());
      }
      using (connection.BeginTransaction())
        new MySqlCommand("INSERT INTO t VALUES (3)", connection).ExecuteNonQuery();
      Assert.Equal("1", Scalar(connection, "SELECT GROUP_CONCAT(n) FROM t"));
    }
  }
}
