using System.Linq;
using Mysqlx.Expr;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Relational;
using Xunit;

namespace MySql.Data.Tests
{
  // against the X protocol stand-in
  public class TableTests
  {
    private static Table Fresh(Session session)
    {
      session.SQL("DROP VIEW IF EXISTS test.t_view").Execute();
      session.SQL("DROP TABLE IF EXISTS test.t_people").Execute();
      session.SQL("CREATE TABLE test.t_people (id INT AUTO_INCREMENT PRIMARY KEY, name TEXT, age INT)").Execute();
      return session.GetSchema("test").GetTable("t_people");
    }

    [Fact]
    public void InsertsSelectsUpdatesAndDeletesRows()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Table people = Fresh(session);
      var inserted = people.Insert("name", "age").Values("ann", 30).Values("ben", 25).Values("cy", 41).Execute();
      Assert.Equal((3L, 1L), (inserted.RecordsAffected, inserted.AutoIncrementValue));
      Assert.Equal(3, people.Count());

      RowResult rows = people.Select("name as who", "age + 1").Where("age > :min").Bind("min", 40).Execute();
      Assert.Equal("who", rows.ColumnNames[0]);
      Row row = rows.FetchOne();
      Assert.Equal(("cy", 42L), (row["who"], row[1]));
      Assert.Null(rows.FetchOne());
      Assert.Single(rows.Rows);

      Assert.Equal(1, people.Update().Set("age", 50).Where("name = :n").Bind("n", "ben").Execute().RecordsAffected);
      Assert.Equal(2, people.Delete().Where("age >= 41").Execute().RecordsAffected);
      Assert.Equal("ann", people.Select("name").Execute().FetchOne()[0]);
      Assert.Equal(1L, people.Select("count(*) as c").Execute().FetchOne()["c"]);
    }

    [Fact]
    public void TellsTablesFromViewsAndMissingOnes()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Table people = Fresh(session);
      session.SQL("CREATE VIEW test.t_view AS SELECT name FROM test.t_people").Execute();
      Schema schema = session.GetSchema("test");
      Assert.True(people.ExistsInDatabase());
      Assert.False(people.IsView);
      Assert.True(schema.GetTable("t_view").IsView);
      Assert.Contains(schema.GetTables(), t => t.Name == "t_view" && t.IsView);
      Assert.False(schema.GetTable("t_missing").ExistsInDatabase());
    }

    [Theory]
    [InlineData("name", "name", "")]
    [InlineData("name AS who", "name", "who")]
    [InlineData("age * 2 as double_age", "(age * CAST(2 as SIGNED))", "double_age")]
    public void ParsesProjections(string column, string source, string alias)
    {
      var projection = TableSelectStatement.ParseProjection(column);
      Assert.Equal((source, alias), (ExprUnparser.ExprToString(projection.Source), projection.Alias));
    }
  }
}
