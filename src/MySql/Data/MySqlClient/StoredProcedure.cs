/*
 * Turns a stored routine's name into a runnable statement, then lets Statement.Execute send it.
 * Execute reads the routine's parameters and type through the connection's ProcedureCache, builds
 * CALL or SELECT text, and records in outParameters which parameters get values back. Close must
 * come after Execute: it reads those session variables in one SELECT and copies them into the
 * parameters. For a procedure p(a IN, b INOUT, c OUT), the sent text is "SET @_out_value_b = @b;
 * CALL p(@a, @_out_value_b, @_out_value_c)".
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Calls a stored procedure: IN values are written in place, OUT and INOUT ones pass through session
  /// variables that are read back into the parameters when the reader closes.
  /// </summary>
  internal class StoredProcedure : Statement
  {
    private const string OutPrefix = "@_out_value_";
    private readonly List<MySqlParameter> outParameters = new List<MySqlParameter>();

    public StoredProcedure(MySqlCommand command, string text) : base(command, text) { }

    public override void Execute()
    {
      MySqlConnection connection = command.Connection;
      ProcedureCache cache = connection.ProcedureCache;
      // For the cache key only, an unqualified name is prefixed with the connection's database:
      // "p" in database "shop" gives "shop.p".
      string qualifiedName = commandText.Contains('.') ? commandText : connection.Database + "." + commandText;
      ProcedureCacheEntry proc = cache.GetProcedure(connection, commandText, cache.GetCacheKey(qualifiedName, null));
      string setup = "";
      var args = new List<string>();
      foreach (MySqlSchemaRow row in proc.parameters.Rows)
      {
        string name = (string)row["PARAMETER_NAME"];
        MySqlParameter parameter = (MySqlParameter)Parameters[name];
        // a function's parameters have no mode
        if (!(row["PARAMETER_MODE"] is "OUT" or "INOUT"))
        {
          // The @name is replaced by the parameter's value when Statement.Execute splits the text.
          args.Add("@" + name);
          continue;
        }
        if ((string)row["PARAMETER_MODE"] == "INOUT")
          setup += "SET " + OutPrefix + name + " = @" + name + "; ";
        args.Add(OutPrefix + name);
        outParameters.Add(parameter);
      }
      string call = commandText + "(" + string.Join(", ", args) + ")";
      // a function is selected, its value going to the ReturnValue parameter
      MySqlParameter result = Parameters.Cast<MySqlParameter>().FirstOrDefault(p => p.Direction == ParameterDirection.ReturnValue);
      if ((string)proc.procedure.Rows[0]["ROUTINE_TYPE"] != "FUNCTION")
        call = "CALL " + call;
      else if (result == null)
        call = "SELECT " + call;
      else
      {
        // The parameter's @ or ? prefix is trimmed, so "@r" makes the variable @_out_value_r.
        call = "SELECT " + call + " INTO " + OutPrefix + result.ParameterName.TrimStart('@', '?');
        outParameters.Add(result);
      }
      commandText = setup + call;
      base.Execute();
    }

    public override void Close()
    {
      if (outParameters.Count == 0)
        return;
      // Columns come in outParameters' order, so column i belongs to parameter i.
      string sql = "SELECT " + string.Join(", ", outParameters.Select(p => OutPrefix + p.ParameterName.TrimStart('@', '?')));
      using (MySqlDataReader reader = new MySqlCommand(sql, command.Connection).ExecuteReader())
      {
        reader.Read();
        for (int i = 0; i < outParameters.Count; i++)
          outParameters[i].Value = reader.GetValue(i);
      }
    }
  }
}
