/*
 * Tests three pieces of the X Protocol client. One checks how protobuf expression trees are turned
 * back into text, and the helpers above it build those trees. One checks how raw column bytes,
 * produced by Encoded from protobuf writes or given literally, decode into CLR values. One checks
 * how connection URIs and plain strings become connection strings, through a bare BaseSession
 * subclass.
 */
using System;
using System.IO;
using Google.Protobuf;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using Mysqlx.Datatypes;
using Mysqlx.Expr;
using MySqlX.Protocol;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI;
using Xunit;

namespace MySql.Data.Tests
{
  public class XProtocolTests
  {
    /// <summary>
    /// The value goes through the real EncodeScalar, so these tests also depend on its scalar
    /// encoding.
    /// </summary>
    private static Expr Literal(object value) => new Expr { Type = Expr.Types.Type.Literal, Literal = XProtocolEncoder.EncodeScalar(value) };

    private static Expr Ident(string name, string schema = null, params DocumentPathItem[] path) =>
      new Expr { Type = Expr.Types.Type.Ident, Identifier = new ColumnIdentifier { Name = name, SchemaName = schema, DocumentPath = { path } } };

    private static Expr Op(string name, params Expr[] param) =>
      new Expr { Type = Expr.Types.Type.Operator, Operator = new Operator { Name = name, Param = { param } } };

    [Fact]
    public void UnparsesExpressions()
    {
      // 2.5 is expected bare, while the whole-number double and both integers are expected wrapped
      // in CAST; the quote in it's is expected backslash-escaped.
      Assert.Equal("NULL TRUE 'it\\'s' 2.5 CAST(3 as DOUBLE) CAST(-5 as SIGNED) CAST(5 as UNSIGNED)", string.Join(" ",
        System.Linq.Enumerable.Select(new object[] { null, true, "it's", 2.5, 3.0, -5, 5UL }, v => ExprUnparser.ExprToString(Literal(v)))));
      // Each operator application is expected in parentheses; the name AND is expected in
      // backticks, unlike a and b.
      Assert.Equal("((a + b) * `AND`)", ExprUnparser.ExprToString(Op("*", Op("+", Ident("a"), Ident("b")), Ident("AND"))));
      Assert.Equal("(not `a b`)", ExprUnparser.ExprToString(Op("not", Ident("a b"))));
      // The between operands are expected joined with an uppercase AND, and the identifiers 1 and
      // 3 are expected unquoted.
      Assert.Equal("(a between 1 AND 3)", ExprUnparser.ExprToString(Op("between", Ident("a"), Ident("1"), Ident("3"))));
      // The expected path puts the member name in backticks and the index and asterisk in
      // brackets; the ** member is expected bare.
      Assert.Equal("s.doc.`a`.[2].[*].**", ExprUnparser.ExprToString(Ident("doc", "s",
        new DocumentPathItem { Type = DocumentPathItem.Types.Type.Member, Value = "a" },
        new DocumentPathItem { Type = DocumentPathItem.Types.Type.ArrayIndex, Index = 2 },
        new DocumentPathItem { Type = DocumentPathItem.Types.Type.ArrayIndexAsterisk },
        new DocumentPathItem { Type = DocumentPathItem.Types.Type.Member, Value = "**" })));
      var obj = new Expr { Type = Expr.Types.Type.Object, Object = new Mysqlx.Expr.Object { Fld = { new Mysqlx.Expr.Object.Types.ObjectField { Key = "k", Value = Literal(1) } } } };
      var array = new Expr { Type = Expr.Types.Type.Array, Array = new Mysqlx.Expr.Array { Value = { obj, new Expr { Type = Expr.Types.Type.Placeholder, Position = 0 } } } };
      var call = new Expr { Type = Expr.Types.Type.FuncCall, FunctionCall = new FunctionCall { Name = new Identifier { Name = "f", SchemaName = "s" }, Param = { array } } };
      Assert.Equal("s.f([{\"k\":CAST(1 as SIGNED)},:0])", ExprUnparser.ExprToString(call));
    }

    private static byte[] Encoded(Action<CodedOutputStream> write)
    {
      var bytes = new MemoryStream();
      var output = new CodedOutputStream(bytes);
      write(output);
      // CodedOutputStream buffers its writes, so without Flush the MemoryStream could come back
      // short or empty.
      output.Flush();
      return bytes.ToArray();
    }

    [Fact]
    public void DecodesValueEncodings()
    {
      var encoder = new XProtocolEncoder(System.Text.Encoding.UTF8);
      // Zero bytes decode to null whatever the column type.
      Assert.Null(encoder.ParseValue(new byte[0], ColumnType.Int));
      // Int columns are read as zigzag-encoded signed varints, so the test writes with
      // WriteSInt64.
      Assert.Equal(-7L, encoder.ParseValue(Encoded(o => o.WriteSInt64(-7)), ColumnType.Int));
      Assert.Equal((byte)200, encoder.ParseValue(Encoded(o => o.WriteUInt64(200)), ColumnType.Tinyint));
      Assert.Equal(ulong.MaxValue, encoder.ParseValue(Encoded(o => o.WriteUInt64(ulong.MaxValue)), ColumnType.UInt));
      // A four-byte float under ColumnType.Double is expected back as a float, not a double.
      Assert.Equal(1.5f, encoder.ParseValue(Encoded(o => o.WriteFloat(1.5f)), ColumnType.Double));
      Assert.Equal(0.1, encoder.ParseValue(Encoded(o => o.WriteDouble(0.1)), ColumnType.Double));
      // The trailing zero byte is expected to be dropped before UTF-8 decoding.
      Assert.Equal("héllo", encoder.ParseValue(new byte[] { 0x68, 0xc3, 0xa9, 0x6c, 0x6c, 0x6f, 0 }, ColumnType.String));
      Assert.Equal("", encoder.ParseValue(new byte[] { 1 }, ColumnType.Set));
      // Set values are length-prefixed elements joined with commas; a lone 1 is expected to give
      // an empty string.
      Assert.Equal("a,bc", encoder.ParseValue(new byte[] { 1, (byte)'a', 2, (byte)'b', (byte)'c' }, ColumnType.Set));
      // The year is a two-byte varint, followed by one byte each for month and day.
      Assert.Equal(new DateTime(2026, 2, 3), encoder.ParseValue(new byte[] { 0xea, 0x0f, 2, 3 }, ColumnType.Datetime));
      // The eighth byte counts microseconds, so 7 is expected to become 70 ticks.
      Assert.Equal(new DateTime(2026, 2, 3, 4, 5, 6).AddTicks(70), encoder.ParseValue(new byte[] { 0xea, 0x0f, 2, 3, 4, 5, 6, 7 }, ColumnType.Datetime));
      // The leading 1 marks a negative time, followed by hours, minutes and seconds.
      Assert.Equal(-new TimeSpan(30, 1, 2), encoder.ParseValue(new byte[] { 1, 30, 1, 2 }, ColumnType.Time));
    }

    private class Data : BaseSession { }

    [Fact]
    public void ParsesConnectionData()
    {
      var data = new Data();
      // URI parts and query options are expected as key=value pairs, with Certificate Store
      // Location=None appended last.
      Assert.Equal("user id=u;password=p;server=h;port=33061;database=db;ssl-mode=required;sslca=ca.pem;Certificate Store Location=None;",
        data.ParseConnectionData("mysqlx://u:p@h:33061/db?ssl-mode=required&sslca=ca.pem"));
      Assert.Equal("user id=u;server=h;database=;", data.ParseConnectionData("u@h"));
      // Percent escapes are expected to be decoded, and a password containing a semicolon is
      // expected in double quotes.
      Assert.Equal("user id=u@x;password=\"p;w\";server=h;database=;", data.ParseConnectionData("mysqlx://u%40x:p%3Bw@h"));
      // A string that is already a connection string is expected to come back unchanged and to be
      // kept in Uri.
      Assert.Equal("server=h;user=u", data.ParseConnectionData("server=h;user=u"));
      Assert.Equal("server=h;user=u", data.Uri);
    }
  }
}
