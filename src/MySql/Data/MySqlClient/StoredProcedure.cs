using System.Collections.Generic;
using System.Linq;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Calls a stored procedure: IN values are written in place, OUT and INOUT ones pass through session
  /// variables that are read back into the parameters when the reader closes.
  /// </summary>
  internal class StoredProcedure : Statement
  {
    private const string OutPrefix = "@_cnet_out_";
    private readonly List<MySqlParameter> outParameters = new List<MySqlParameter>();

    public StoredProcedure(MySqlCommand command, string text) : base(command, text) { }

    public override void Execute()
    {
      MySqlConnection connection = command.Connection;
      ProcedureCache cache = connection.ProcedureCache;
      ProcedureCacheEntry proc = cache.GetProcedure(connection, commandText, cache.GetCacheKey(commandText, null));
      string setup = "";
      var args = new List<string>();
      foreach (MySqlSchemaRow row in proc.parameters.Rows)
      {
        string name = (string)row["PARAMETER_NAME"];
        MySqlParameter parameter = (MySqlParameter)Parameters[name];
        if ((string)row["PARAMETER_MODE"] == "IN")
        {
          args.Add("@" + name);
          continue;
        }
        if ((string)row["PARAMETER_MODE"] == "INOUT")
          setup += "SET " + OutPrefix + name + " = @" + name + "; ";
        args.Add(OutPrefix + name);
        outParameters.Add(parameter);
      }
      commandText = setup + "CALL " + commandText + "(" + string.Join(", ", args) + ")";
      base.Execute();
    }

    public override void Close()
    {
      if (outParameters.Count == 0)
        return;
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
