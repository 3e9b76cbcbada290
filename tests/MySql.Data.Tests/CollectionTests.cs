using System;
using System.Linq;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Common;
using Xunit;

namespace MySql.Data.Tests
{
  // against the X protocol stand-in
  public class CollectionTests
  {
    private static Collection Fresh(Session session, string name)
    {
      Schema schema = session.GetSchema("test");
      schema.DropCollection(name);
      return schema.CreateCollection(name);
    }

    [Fact]
    public void CreatesListsAndDropsCollections()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Collection created = Fresh(session, "c_list");
      Schema schema = session.GetSchema("test");
      Assert.True(schema.GetCollection("c_list").ExistsInDatabase());
      Assert.Contains("c_list", schema.GetCollections().Keys);
      Assert.False(schema.GetCollection("c_missing").ExistsInDatabase());
      schema.DropCollection("c_list");
      Assert.False(created.ExistsInDatabase());
    }

    [Fact]
    public void AddsAndFindsDocuments()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Collection people = Fresh(session, "c_find");
      var doc = new DbDoc("{\"name\": \"carol\", \"age\": 41}");
      Result added = people.Add("{\"_id\": \"a1\", \"name\": \"alice\", \"age\": 30, \"tags\": [\"x\", \"y\"]}",
        new { name = "bob", age = 25, address = new { city = "Oslo" }, inner = new DbDoc("{\"a\": 1}") }, doc, new Pet { name = "d_n" }).Execute();
      Assert.Equal(4, added.DocumentsAffected);
      Assert.Equal(4, people.Count());
      Assert.Equal(new[] { "bob", "d_n" }, people.Find("inner.a = 1 or name like 'd\\_%'").Execute().FetchAll().Select(d => d["name"].Value).OrderBy(n => n));

      Result found = people.Find("age > :min and address.city like :city or $.tags[1] = 'y'").Bind("min", 20).Bind("CITY", "Os%").Execute();
      Assert.Equal(new[] { "alice", "bob" }, found.FetchAll().Select(d => d["name"].Value).OrderBy(n => n));
      Assert.Equal(2, found.DocumentsAffected);
      var limited = people.Find("age in (25, 30, 41)");
      limited.Limit = 2;
      Assert.Equal(2, limited.Execute().FetchAll().Count);
    }

    public class Pet
    {
      public string name { get; set; }
    }

    [Fact]
    public void ModifiesRemovesAndReplacesDocuments()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Collection c = Fresh(session, "c_modify");
      c.Add(new { _id = "1", n = 1 }, new { _id = "2", n = 2 }, new { _id = "3", n = 3 }).Execute();
      Assert.Equal(2, c.Modify("n >= :n").Set("flag", "on").Set("sub", new { k = true }).Bind("n", 2).Execute().DocumentsAffected);
      Assert.Equal("on", c.GetOne("3")["flag"].Value);
      Assert.Equal(true, c.GetOne("2")["sub.k"].Value);
      Assert.Null(c.GetOne("missing"));

      Assert.Equal(1, c.ReplaceOne("1", new { n = 10 }).DocumentsAffected);
      Assert.Equal(10L, c.GetOne("1")["n"].Value);
      c.AddOrReplaceOne("2", new { n = 20 });
      c.AddOrReplaceOne("4", new { n = 40 });
      Assert.Equal(new[] { 10L, 20L, 3L, 40L }, c.Find().Execute().FetchAll().OrderBy(d => (string)d["_id"].Value).Select(d => d["n"].AsLong));

      Assert.Equal(1, c.RemoveOne("4").DocumentsAffected);
      Assert.Equal(2, c.Remove("n > 5").Execute().DocumentsAffected);
      Assert.Equal(1, c.Count());
      // a number compared beside text; an update that changes nothing counts no rows
      c.Add(new { _id = "x" }, new { _id = 8 }).Execute();
      Assert.Equal(1, c.Modify("_id = 8").Set("n", 9).Execute().DocumentsAffected);
      Assert.Equal(0, c.Modify("_id = 8").Set("n", 9).Execute().DocumentsAffected);
    }

    [Fact]
    public void CreatesAndDropsAnIndex()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      Collection c = Fresh(session, "c_index");
      c.CreateIndex("by_age", new { fields = new[] { new { field = "$.age", type = "INT" } } });
      Assert.True(c.ExistsInDatabase());
      c.Add(new { age = 7 }).Execute();
      Assert.Equal("by_age", Scalar(session, "SELECT INDEX_NAME FROM information_schema.STATISTICS WHERE TABLE_NAME = 'c_index' AND INDEX_NAME = 'by_age' LIMIT 1"));
      c.DropIndex("by_age");
      Assert.Equal(0L, Scalar(session, "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_NAME = 'c_index' AND COLUMN_NAME LIKE '$ix%'"));
      Assert.Equal(1, c.Find("age = 7").Execute().FetchAll().Count);
    }

    private static object Scalar(Session session, string sql) => session.SQL(sql).Execute().FetchOne()[0];

    [Fact]
    public void RejectsConditionsThatDoNotParse()
    {
      using Session session = MySQLX.GetSession(XDevApiTests.Uri);
      var ex = Assert.Throws<ArgumentException>(() => session.GetSchema("test").GetCollection("c_any").Find("age > and 3").Execute());
      Assert.Contains("'and' at position 6", ex.Message);
    }

    [Theory]
    [InlineData("a or b and not c", "(.`a` || (.`b` && (not .`c`)))")]
    [InlineData("-x.y[2] * 3 + 1 == :p", "(((sign_minus.`x`.`y`.[2] * CAST(3 as SIGNED)) + CAST(1 as SIGNED)) == :0)")]
    [InlineData("$.a not in (1.5, 'it\\'s') && f(:p, :q, :p) is not null", "((.`a` not_in 1.5 'it\\'s') && (f(:0,:1,:0) is_not NULL))")]
    public void ParsesConditions(string condition, string expected)
    {
      string text = ExprUnparser.ExprToString(new ExprParser(condition).Parse());
      Assert.Equal(expected, text);
    }

    [Fact]
    public void RoundTripsDocumentsThroughJson()
    {
      var doc = new DbDoc(new { a = 1, b = new { c = "x" }, d = new[] { 1.5, 2 } });
      doc.SetValue("e", new JsonLiteral(null));
      string json = doc.ToString();
      Assert.Equal("{\"a\":1,\"b\":{\"c\":\"x\"},\"d\":[1.5,2],\"e\":null}", json);
      Assert.Equal(json, new DbDoc(json).ToString());
      Assert.Equal("x", new DbDoc(json)["b.c"].Value);
    }
  }
}
