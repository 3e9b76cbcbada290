using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using Xunit;

namespace MySql.Data.Tests
{
  public class StatementTests
  {
    private static MySqlCommand Command(MySqlConnection connection, string sql, params (string, object)[] parameters)
    {
      var command = new MySqlCommand(sql, connection);
      foreach (var (name, value) in parameters)
        command.Parameters.Add(new MySqlParameter(name, value));
      return command;
    }

    private static long Selects(MySqlConnection connection)
    {
      using var reader = new MySqlCommand("SHOW SESSION STATUS LIKE 'Com_select'", connection).ExecuteReader();
      reader.Read();
      return long.Parse(reader.GetString(1));
    }

    [Fact]
    public void PreparedSelectRunsTwiceWithOtherValues()
    {
      using var connection = ClassicClientTests.Open();
      Command(connection, "CREATE TEMPORARY TABLE t (id BIGINT, f FLOAT, s TEXT)").ExecuteNonQuery();
      Command(connection, "INSERT INTO t VALUES (1, 0.5, 'one'), (2, 1.5, NULL), (3, 2.5, 'three')").ExecuteNonQuery();
      var command = Command(connection,
        "SELECT id, f, s, @none, '@id ?' FROM t /* @id */ WHERE id >= @id AND f < @f AND IFNULL(s, '') <> @s -- @f",
        ("@id", 1L), ("@f", 2.0f), ("@s", "one"), ("@none", null));
      command.Prepare();

      var rows = new List<string>();
      for (int run = 0; run < 2; run++)
      {
        using (var reader = command.ExecuteReader())
          while (reader.Read())
            rows.Add($"{reader.GetInt64(0)} {reader.GetFloat(1)} {reader["s"]} {reader.IsDBNull(3)} {reader.GetString(4)}");
        command.Parameters["@id"].Value = 3L;
        command.Parameters["@f"].Value = 3.0f;
        command.Parameters["s"].Value = "x";
      }
      Assert.Equal(new[] { "2 1.5  True @id ?", "3 2.5 three True @id ?" }, rows);
    }

    [Fact]
    public void PreparedRowsReadEachColumnTypeAsTextRowsDo()
    {
      using var connection = ClassicClientTests.Open();
      Command(connection, "CREATE TEMPORARY TABLE v (id INT, ti TINYINT, si SMALLINT, bi BIGINT, u INT UNSIGNED, f FLOAT, " +
        "d DOUBLE, m DECIMAL(8,3), dt DATE, ts DATETIME(6), tm TIME, s VARCHAR(9))").ExecuteNonQuery();
      Command(connection, "INSERT INTO v VALUES (1, -5, -300, -5000000000, 4000000000, 1.5, 2.25, -12.345, '2024-01-02', " +
        "'2024-01-02 03:04:05.123456', '-27:01:02', 'one'); INSERT INTO v (id) VALUES (2)").ExecuteNonQuery();
      var prepared = Command(connection, "SELECT * FROM v WHERE id >= @id", ("@id", 1L));
      prepared.Prepare();
      string Rows(MySqlCommand command)
      {
        var values = new List<string>();
        using (var reader = command.ExecuteReader())
          while (reader.Read())
            for (int i = 0; i < reader.FieldCount; i++)
              values.Add(reader.GetFieldType(i).Name + " " + (reader.GetValue(i) is DateTime t ? t.ToString("o") : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)));
        return string.Join(", ", values);
      }
      string text = Rows(Command(connection, "SELECT * FROM v WHERE id >= 1"));
      Assert.StartsWith("Int64 1, Int64 -5, Int64 -300, Int64 -5000000000, Int64 4000000000, Single 1.5, Double 2.25, Decimal -12.345, " +
        "DateTime 2024-01-02T00:00:00.0000000, DateTime 2024-01-02T03:04:05.1234560, TimeSpan -1.03:01:02, String one, Int64 2, Int64 , ", text);
      Assert.Equal(text, Rows(prepared));
      prepared.Parameters["@id"].Value = 2L;
      Assert.Equal(Rows(Command(connection, "SELECT * FROM v WHERE id >= 2")), Rows(prepared));
    }

    [Fact]
    public void PreparedInsertReportsRowsAndId()
    {
      using var connection = ClassicClientTests.Open();
      Command(connection, "CREATE TEMPORARY TABLE t (id BIGINT AUTO_INCREMENT PRIMARY KEY, s TEXT)").ExecuteNonQuery();
      var command = Command(connection, "INSERT INTO t (s) VALUES (?), (?)", ("a", "x"), ("b", "y"));
      command.Prepare();
      Assert.Equal(2, command.ExecuteNonQuery());
      Assert.Equal(1, command.LastInsertedId);
      Assert.Equal(2, command.ExecuteNonQuery());
      Assert.Equal(3, command.LastInsertedId);
    }

    [Fact]
    public void CallsProceduresWithOutParametersThroughTheCache()
    {
      using var connection = ClassicClientTests.Open(ClassicClientTests.ConnectionString + ";procedure cache size=1");
      foreach (string name in new[] { "sp_io", "sp_other" })
      {
        Command(connection, $"DROP PROCEDURE IF EXISTS {name}").ExecuteNonQuery();
        Command(connection, $"CREATE PROCEDURE {name}(IN a INT, OUT b INT, INOUT c INT) BEGIN SELECT a + 1 AS x; SET b = a * 2; SET c = c + a; END").ExecuteNonQuery();
      }
      long Call(string name)
      {
        long before = Selects(connection);
        var command = Command(connection, name, ("@a", 5L), ("@b", null), ("@c", 10L));
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters["@b"].Direction = ParameterDirection.Output;
        Assert.Equal(6L, command.ExecuteScalar());
        Assert.Equal(10L, command.Parameters["@b"].Value);
        Assert.Equal(15L, command.Parameters["@c"].Value);
        return Selects(connection) - before;
      }
      long first = Call("sp_io");
      Assert.Equal(first - 2, Call("sp_io"));
      // a cache of one keeps only the newest procedure
      Assert.Equal(first, Call("sp_other"));
      Assert.Equal(first, Call("sp_io"));

      // a function is selected into the ReturnValue parameter and cached; the cache tells databases apart
      Command(connection, "DROP FUNCTION IF EXISTS f_add; CREATE FUNCTION f_add(x INT, y INT) RETURNS INT RETURN x + y; " +
        "CREATE DATABASE IF NOT EXISTS test_b; DROP PROCEDURE IF EXISTS test_b.f_add; CREATE PROCEDURE test_b.f_add(IN x INT) SELECT x * 10").ExecuteNonQuery();
      long Add()
      {
        long before = Selects(connection);
        var command = Command(connection, "f_add", ("@x", 2L), ("@y", 3L), ("@r", null));
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters["@r"].Direction = ParameterDirection.ReturnValue;
        command.ExecuteNonQuery();
        Assert.Equal(5L, command.Parameters["@r"].Value);
        return Selects(connection) - before;
      }
      Assert.Equal(Add() - 2, Add());
      connection.ChangeDatabase("test_b");
      var procedure = Command(connection, "f_add", ("@x", 2L));
      procedure.CommandType = CommandType.StoredProcedure;
      Assert.Equal(20L, procedure.ExecuteScalar());
      connection.ChangeDatabase("test");

      var missing = Command(connection, "sp_missing");
      missing.CommandType = CommandType.StoredProcedure;
      Assert.Throws<MySqlException>(() => missing.ExecuteNonQuery());
    }

    [Fact]
    public void InterceptorsRunInOrderAndCanAnswer()
    {
      Log.Clear();
      const string recorder = "MySql.Data.Tests.StatementTests+Recorder, MySql.Data.Tests";
      string types = $"commandinterceptors=\"{recorder};MySql.Data.Tests.StatementTests+Answerer, MySql.Data.Tests;{recorder}\"";
      using var connection = ClassicClientTests.Open(ClassicClientTests.ConnectionString + ";" + types);
      Assert.Equal(42, Command(connection, "SELEC never sent").ExecuteScalar());
      Assert.Equal(new[] { "Recorder", "Answerer" }, Log);

      var wrong = new MySqlConnection(ClassicClientTests.ConnectionString + ";commandinterceptors=System.Text.StringBuilder");
      Assert.Equal(MySqlClient.Properties.Resources.TypeIsNotInterceptor, Assert.Throws<InvalidOperationException>(() => wrong.Open()).Message);
    }

    internal static readonly List<string> Log = new List<string>();

    public class Recorder : BaseCommandInterceptor
    {
      public override bool ExecuteScalar(string sql, ref object returnValue)
      {
        Log.Add(nameof(Recorder));
        return true;
      }
    }

    public class Answerer : BaseCommandInterceptor
    {
      public override bool ExecuteScalar(string sql, ref object returnValue)
      {
        Log.Add(nameof(Answerer));
        returnValue = 42;
        return false;
      }
    }
  }
}
