/*
 * Prepares a command's SQL on the server once and then runs it many times with the binary
 * protocol. Prepare rewrites named parameters to ?, asks the driver for a statement id, maps each
 * placeholder to a MySqlParameter in order, and writes the fixed head of an execute packet.
 * Execute cuts the packet back to that head and appends the current values on each run, so Prepare
 * must come before Execute. CloseStatement releases the server statement and resets the id to
 * zero.
 */
using System.Collections;
using System.Collections.Generic;

namespace MySql.Data.MySqlClient
{
  internal class PreparableStatement : Statement
  {
    private BitArray longDataBuffer;
    private readonly List<MySqlParameter> parameters = new List<MySqlParameter>();
    private MySqlPacket cmdBytes;
    private int statementId;
    private int executionCount;
    /// <summary>
    /// Offset just past the fixed packet head; Execute truncates to here so bytes from an earlier
    /// run never remain.
    /// </summary>
    private int nullMapPosition;
    private int numberOfParameters;

    public PreparableStatement(MySqlCommand command, string text) : base(command, text) { }

    public int ExecutionCount
    {
      get { return executionCount; }
      set { executionCount = value; }
    }

    /// <summary>
    /// Gets whether this statement has been prepared
    /// </summary>
    public bool IsPrepared => statementId > 0;

    public int StatementId
    {
      get { return statementId; }
      private set { statementId = value; }
    }

    public virtual void Prepare()
    {
      List<string> names = GetParameterNames(out string rewrittenSql);
      MySqlField[] paramList = null;
      StatementId = Driver.PrepareStatement(rewrittenSql, ref paramList);
      // The count comes from the server's field list, and a null list counts as zero parameters.
      numberOfParameters = paramList?.Length ?? 0;
      int position = 0;
      parameters.Clear();
      foreach (string name in names)
        parameters.Add(name == "?" ? Parameters[position++] : Parameters.Find(name));

      // COM_STMT_EXECUTE, the statement id, no cursor, one iteration
      cmdBytes = new MySqlPacket(Driver.Encoding);
      cmdBytes.WriteByte(0x17);
      cmdBytes.WriteInt32(statementId);
      cmdBytes.WriteByte(0);
      cmdBytes.WriteInt32(1);
      nullMapPosition = cmdBytes.Position;
    }

    // then the null bitmap, the types (two bytes each) and the values that are not null, in binary form
    public override void Execute()
    {
      cmdBytes.Truncate(nullMapPosition);
      if (numberOfParameters > 0)
      {
        // One bit per parameter, rounded up: 10 parameters need (10+7)/8 = 2 bytes, and parameter
        // 9 sets bit 1 of byte 1.
        byte[] nullMap = new byte[(numberOfParameters + 7) / 8];
        for (int i = 0; i < numberOfParameters; i++)
          if (parameters[i].Value == null || parameters[i].Value == System.DBNull.Value)
            nullMap[i / 8] |= (byte)(1 << (i % 8));
        cmdBytes.Write(nullMap);
        // Flag byte 1 says parameter types follow, which is why the types are written again on
        // every run.
        cmdBytes.WriteByte(1);
        foreach (MySqlParameter parameter in parameters)
          cmdBytes.WriteInteger((long)parameter.MySqlDbType, 2);
        for (int i = 0; i < numberOfParameters; i++)
          if ((nullMap[i / 8] & (1 << (i % 8))) == 0)
            parameters[i].ValueObject.WriteValue(cmdBytes, true, parameters[i].Value, parameters[i].Size);
      }
      executionCount++;
      Driver.ExecuteStatement(cmdBytes);
    }

    // the statement is sent whole, so nothing is left to run
    public override bool ExecuteNext()
    {
      return false;
    }

    // the parameter names that match the command's parameters (or a lone ?), each rewritten to ?
    private List<string> GetParameterNames(out string rewrittenSql)
    {
      var names = new List<string>();
      List<string> parts = SplitParameters(commandText);
      for (int i = 1; i < parts.Count; i += 2)
      {
        // Names missing from the command's Parameters stay as literal text in the rewritten SQL
        // and get no slot.
        if (parts[i] != "?" && Parameters.Find(parts[i]) == null)
          continue;
        names.Add(parts[i]);
        parts[i] = "?";
      }
      rewrittenSql = string.Concat(parts);
      return names;
    }

    public virtual void CloseStatement()
    {
      if (IsPrepared)
        Driver.CloseStatement(statementId);
      StatementId = 0;
    }
  }
}
