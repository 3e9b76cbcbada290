using System;
using System.Linq;
using MySql.Data.MySqlClient;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Relational;
using Xunit;

namespace MySql.Data.Tests
{
  // against the X protocol stand-in that tests/servers.sh starts
  public class XDevApiTests
  {
    internal const string Uri = "mysqlx://test:test@127.0.0.1:33060/test";

    private static object Scalar(Session session, string sql) => session.SQL(sql).Execute().FetchOne()[0];

    [Fact]
    public void OpensSessionsFromUriStringAndObject()
    {
      using (Session session = MySQLX.GetSession(Uri))
      {
        session.SQL("CREATE USER IF NOT EXISTS 'x_semi'@'localhost' IDENTIFIED BY 'a;b=c'").Execute();
        Assert.Equal("test", session.DefaultSchema.Name);
        Assert.Equal("test", Scalar(session, "SELECT DATABASE()"));
      }
      foreach (object data in new object[] { "server=127.0.0.1;port=33060;user id=test;password=test",
        new { server = "127.0.0.1", port = 33060, user = "x_semi", password = "a;b=c" } })
      {
        Session session = MySQLX.GetSession(data);
        Assert.EndsWith("@localhost", (string)Scalar(session, "SELECT USER()"));
        session.Close();
        Assert.ThrowsAny<Exception>(() => Scalar(session, "SELECT 1"));
      }
      Assert.Equal(1045, Assert.Throws<MySqlException>(() => MySQLX.GetSession("mysqlx://test:wrong@127.0.0.1:33060")).Number);
    }

    [Fact]
    public void OpensTlsSessionsThatVerifyTheServer()
    {
      const string verifyCA = Uri + "?ssl-mode=VerifyCA&sslca=" + TlsAndCompressionTests.Certs;
      foreach (string uri in new[] { Uri + "?ssl-mode=Required", verifyCA + "ca.pem" })
        using (Session session = MySQLX.GetSession(uri))
          Assert.Equal("test@localhost", Scalar(session, "SELECT USER()"));
      Assert.Throws<MySqlException>(() => MySQLX.GetSession(verifyCA + "other-ca.pem"));
    }

    [Fact]
    public void RunsSqlWithBoundValues()
    {
      using Session session = MySQLX.GetSession(Uri);
      session.SQL("CREATE TEMPORARY TABLE x (id BIGINT, d DOUBLE, f FLOAT, s TEXT, n INT, dt DATETIME(6), t TIME, e SET('a','b','c'))").Execute();
      SqlResult insert = session.SQL("INSERT INTO x VALUES (?, ?, ?, ?, ?, ?, ?, ?), (2, 0, 0, '', 1, '2000-01-01', '00:00:00', '')")
        .Bind(-7L, 2.5, 1.25f, "text", null, new DateTime(2026, 12, 14, 3, 4, 5, 6), "-27:01:02", "a,c").Execute();
      Assert.Equal(2, insert.RecordsAffected);

      SqlResult result = session.SQL("SELECT * FROM x WHERE id = ?; SELECT e, t FROM x WHERE id = ?").Bind(-7, 2).Execute();
      Assert.True(result.HasData);
      Assert.Equal((ColumnType.Double, ColumnType.Float), (result.Columns[1].Type, result.Columns[2].Type));
      Row row = result.FetchOne();
      Assert.Equal(new object[] { -7L, 2.5, 1.25f, "text", null, new DateTime(2026, 12, 14, 3, 4, 5, 6), -new TimeSpan(27, 1, 2), "a,c" },
        Enumerable.Range(0, 8).Select(i => row[i]));
      Assert.Equal("text", row.GetString("s"));
      Assert.Null(result.FetchOne());
      Assert.True(result.NextResult());
      row = result.FetchOne();
      Assert.Equal(("", TimeSpan.Zero), (row["e"], row["t"]));
      Assert.False(result.NextResult());
      Assert.Equal(1064, Assert.Throws<MySqlException>(() => session.SQL("SELEC 1").Execute()).Number);
    }

    [Fact]
    public void CreatesGetsListsAndDropsSchemas()
    {
      using Session session = MySQLX.GetSession(Uri);
      session.DropSchema("x_schema");
      Assert.False(session.GetSchema("x_schema").ExistsInDatabase);
      Assert.True(session.CreateSchema("x_schema").ExistsInDatabase);
      Schema schema = session.GetSchema("x_schema");
      Assert.True(schema.ExistsInDatabase);
      Assert.False(session.GetSchema("X_SCHEMA").ExistsInDatabase);
      Assert.Equal("x_schema", schema.Name);
      Assert.Contains(session.GetSchemas(), s => s.Name == "x_schema");
      session.DropSchema("x_schema");
      Assert.DoesNotContain(session.GetSchemas(), s => s.Name == "x_schema");
    }

    [Fact]
    public void RunsTransactionsAndSavepoints()
    {
      using Session session = MySQLX.GetSession(Uri);
      session.SQL("CREATE TEMPORARY TABLE t (n INT) ENGINE=InnoDB").Execute();
      session.StartTransaction();
      Assert.Throws<InvalidOperationException>(() => session.StartTransaction());
      session.SQL("INSERT INTO t VALUES (1)").Execute();
      session.Rollback();
      Assert.Throws<InvalidOperationException>(() => session.Commit());

      session.StartTransaction();
      session.SQL("INSERT INTO t VALUES (2)").Execute();
      string named = session.SetSavepoint("first");
      session.SQL("INSERT INTO t VALUES (3)").Execute();
      string generated = session.SetSavepoint();
      session.SQL("INSERT INTO t VALUES (4)").Execute();
      session.RollbackTo(generated);
      session.ReleaseSavepoint(named);
      session.Commit();
      Assert.Equal("2,3", Scalar(session, "SELECT GROUP_CONCAT(n ORDER BY n) FROM t"));
    }
  }
}
