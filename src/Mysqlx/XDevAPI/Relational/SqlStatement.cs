/*
 * Holds SQL text plus positional values collected by Bind. Execute passes the whole statement to
 * the session, which runs it and returns an SqlResult.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using MySqlX.Data;
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.Relational
{
  public class SqlStatement : BaseStatement<SqlResult>
  {
    protected internal List<object> parameters = new List<object>();

    internal SqlStatement(Session session, string sql) : base(session)
    {
      SQL = sql;
    }

    // values bound by name, sent after those given to Bind
    internal MySqlParameterCollection Parameters { get; } = new MySqlParameterCollection();

    public string SQL { get; private set; }

    public override SqlResult Execute()
    {
      return ((Session)session).SQL(this);
    }

    public SqlStatement Bind(params object[] values)
    {
      // Values are appended, so repeated Bind calls accumulate in order. A null array adds
      // nothing.
      if (values != null)
        parameters.AddRange(values);
      return this;
    }
  }
}
