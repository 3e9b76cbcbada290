using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mysqlx;
using Mysqlx.Crud;
using Mysqlx.Expr;
using MySqlX.Protocol;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI.Common;
using MySqlX.XDevAPI.CRUD;

namespace MySqlX.XDevAPI.Relational
{
  public class TableSelectStatement : FilterableStatement<TableSelectStatement, RowResult>
  {
    private readonly string[] columns;

    internal TableSelectStatement(Table table, string[] columns) : base(table)
    {
      this.columns = columns;
    }

    // a column, or an expression, with an alias after "as"
    internal static Projection ParseProjection(string column)
    {
      // The lazy first group before the anchored tail takes the last "as". So "a as b as c" gives
      // source "a as b" and alias c, and "total AS `t`" gives alias t without backquotes. An alias
      // with other than word characters fails the match, so the whole text is parsed as the
      // expression.
      Match m = Regex.Match(column, @"^(.*?)\s+as\s+`?(\w+)`?\s*$", RegexOptions.IgnoreCase);
      var projection = new Projection { Source = new ExprParser(m.Success ? m.Groups[1].Value : column, false).Parse() };
      if (m.Success)
        projection.Alias = m.Groups[2].Value;
      return projection;
    }

    public override RowResult Execute()
    {
      var find = new Find { Collection = Collection, DataModel = DataModel };
      find.Projection.AddRange(columns.Select(ParseProjection));
      find.Criteria = Criteria(find.Args);
      session.XSession.Protocol.Send(ClientMessages.Types.Type.CrudFind, find);
      var result = new RowResult();
      result.Load(session.XSession, false);
      return result;
    }
  }

  public class TableInsertStatement : FilterableStatement<TableInsertStatement, Result>
  {
    private readonly Insert insert;

    internal TableInsertStatement(Table table, string[] fields) : base(table)
    {
      insert = new Insert { Collection = Collection, DataModel = DataModel, Projection = { fields } };
    }

    // one row
    public TableInsertStatement Values(params object[] values)
    {
      // Each call adds one row, whose values pair by position with the field names given at
      // construction.
      insert.Row.Add(new Insert.Types.TypedRow
      {
        Field = { values.Select(v => new Expr { Type = Expr.Types.Type.Literal, Literal = XProtocolEncoder.EncodeScalar(v) }) }
      });
      return this;
    }

    public override Result Execute() => Run(ClientMessages.Types.Type.CrudInsert, insert);
  }

  public class TableUpdateStatement : FilterableStatement<TableUpdateStatement, Result>
  {
    private readonly List<UpdateOperation> operations = new List<UpdateOperation>();

    internal TableUpdateStatement(Table table) : base(table) { }

    public TableUpdateStatement Set(string tableField, object value)
    {
      // The value always goes as a literal, so a string is stored as text and never evaluated as
      // an expression.
      operations.Add(new UpdateOperation
      {
        Source = new ColumnIdentifier { Name = tableField },
        Value = new Expr { Type = Expr.Types.Type.Literal, Literal = XProtocolEncoder.EncodeScalar(value) }
      });
      return this;
    }

    public override Result Execute()
    {
      // Operations go in the order of the Set calls, and every Execute sends them all again.
      var update = new Update { Collection = Collection, DataModel = DataModel, Operation = { operations } };
      update.Criteria = Criteria(update.Args);
      return Run(ClientMessages.Types.Type.CrudUpdate, update);
    }
  }

  public class TableDeleteStatement : FilterableStatement<TableDeleteStatement, Result>
  {
    internal TableDeleteStatement(Table table) : base(table) { }

    public override Result Execute()
    {
      var delete = new Delete { Collection = Collection, DataModel = DataModel };
      delete.Criteria = Criteria(delete.Args);
      return Run(ClientMessages.Types.Type.CrudDelete, delete);
    }
  }
}
