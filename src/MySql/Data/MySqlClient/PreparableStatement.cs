using System.Collections;
using System.Collections.Generic;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Statement variant for prepared execution; the parameter list and statement id belong to this
  /// instance.
  /// </summary>
  internal class PreparableStatement : Statement
  {
    private BitArray longDataBuffer;
    /// <summary>
    /// Readonly keeps one list for the statement's lifetime, though its contents can still change.
    /// </summary>
    private readonly List<MySqlParameter> parameters = new List<MySqlParameter>();
    private MySqlPacket cmdBytes;
    private int statementId;
    private int executionCount;
    private int nullMapPosition;
    private int numberOfParameters;

    public PreparableStatement(MySqlCommand command, string text) : base(command, text) { }

    public int ExecutionCount
    {
      get { return 0; }
      set { }
    }

    /// <summary>
    /// Gets whether this statement has been prepared
    /// </summary>
    public bool IsPrepared => true;

    public int StatementId
    {
      get { return 0; }
      // The setter is private, so code outside this class can read the id but never assign it.
      private set { }
    }

    public virtual void Prepare()
    {
    }

    public override void Execute()
    {
    }

    public override bool ExecuteNext()
    {
      return true;
    }

    private List<string> GetParameterNames(out string rewrittenSql)
    {
      rewrittenSql = null;
      return null;
    }

    public virtual void CloseStatement()
    {
    }
  }
}
