/*
 * Builds CRUD messages for collections: each statement collects its pieces through chained calls,
 * then Execute fills an Insert, Find, Update or Delete message, sends it on the session's protocol
 * and reads the whole reply into a Result. The condition is parsed only at execution, when the
 * values bound by name are appended to the message's args in the order the parser lists the
 * placeholders, so Bind may come before or after Where. Documents and set values travel as JSON
 * literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Mysqlx;
using Mysqlx.Crud;
using Mysqlx.Datatypes;
using Mysqlx.Expr;
using MySqlX.Protocol;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.CRUD
{
  /// <summary>
  /// A statement on a collection or a table, with the condition its rows or documents meet and the values
  /// bound to the condition's :name placeholders.
  /// </summary>
  public abstract class FilterableStatement<T, TResult> : BaseStatement<TResult> where T : FilterableStatement<T, TResult>
  {
    private string condition;
    /// <summary>
    /// Names compare ignoring case, so Bind("ID", 1) fills :id; binding the same name again
    /// replaces the value.
    /// </summary>
    private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    internal FilterableStatement(DatabaseObject target) : base(target.Session)
    {
      Target = target;
    }

    internal DatabaseObject Target { get; }

    internal Mysqlx.Crud.Collection Collection => new Mysqlx.Crud.Collection { Schema = Target.Schema.Name, Name = Target.Name };

    /// <summary>
    /// A collection target gives the document model; any other target gives the table model.
    /// </summary>
    internal DataModel DataModel => Target is MySqlX.XDevAPI.Collection ? DataModel.Document : DataModel.Table;

    public T Where(string condition)
    {
      // A later Where replaces the earlier condition rather than adding to it.
      this.condition = condition;
      return (T)this;
    }

    public T Bind(string parameterName, object value)
    {
      parameters[parameterName] = value;
      return (T)this;
    }

    // the condition's tree, its placeholders' values added to args in their order
    internal Expr Criteria(RepeatedField<Scalar> args)
    {
      // With no condition, no criteria are set and args stay empty.
      if (condition == null)
        return null;
      // The condition is parsed in document mode when the target is a collection.
      var parser = new ExprParser(condition, DataModel == DataModel.Document);
      Expr criteria = parser.Parse();
      // A placeholder with no bound value throws before anything is sent; bound names the
      // condition never uses are ignored.
      foreach (string name in parser.Placeholders)
        args.Add(XProtocolEncoder.EncodeScalar(parameters.TryGetValue(name, out object value) ? value
          : throw new ArgumentException($"No value is bound to :{name}.")));
      return criteria;
    }

    internal Result Run(ClientMessages.Types.Type type, IMessage message)
    {
      // The reply is read whole, up to the statement's end, before Run returns.
      session.XSession.Protocol.Send(type, message);
      var result = new Result();
      result.Load(session.XSession, false);
      return result;
    }

    // a value as a JSON literal
    internal static Expr Json(object value) => new Expr
    {
      Type = Expr.Types.Type.Literal,
      Literal = new Scalar { Type = Scalar.Types.Type.VOctets, VOctets = new Scalar.Types.Octets { Value = ByteString.CopyFromUtf8(new JsonLiteral(value).ToString()), ContentType = 2 } }
    };
  }

  public class AddStatement : FilterableStatement<AddStatement, Result>
  {
    private readonly List<DbDoc> documents = new List<DbDoc>();

    internal AddStatement(Collection collection) : base(collection) { }

    // JSON text, objects or documents; a document without _id is given one by the server
    public AddStatement Add(params object[] items)
    {
      // Each item is kept as the same DbDoc or converted: strings parse as JSON text, other
      // objects convert through DbDoc.
      documents.AddRange(items.Select(item => item as DbDoc ?? new DbDoc(item)));
      return this;
    }

    public override Result Execute()
    {
      var insert = new Insert { Collection = Collection, DataModel = DataModel };
      foreach (DbDoc document in documents)
        insert.Row.Add(new Insert.Types.TypedRow { Field = { Json(document) } });
      return Run(ClientMessages.Types.Type.CrudInsert, insert);
    }
  }

  public class FindStatement : FilterableStatement<FindStatement, Result>
  {
    internal FindStatement(Collection collection) : base(collection) { }

    // at most this many documents; 0 for all
    public long Limit { get; set; }

    public override Result Execute()
    {
      var find = new Find { Collection = Collection, DataModel = DataModel };
      find.Criteria = Criteria(find.Args);
      // A Limit of zero or below sends no limit.
      if (Limit > 0)
        find.Limit = new Limit { RowCount = (ulong)Limit };
      return Run(ClientMessages.Types.Type.CrudFind, find);
    }
  }

  public class ModifyStatement : FilterableStatement<ModifyStatement, Result>
  {
    private readonly List<UpdateOperation> operations = new List<UpdateOperation>();

    internal ModifyStatement(Collection collection) : base(collection) { }

    // the value at a document path, such as a.b, or $ for the whole document
    public ModifyStatement Set(string docPath, object value)
    {
      // Only an expression that parses to a bare identifier is accepted; an operator expression is
      // rejected.
      Expr path = new ExprParser(docPath).Parse();
      if (path.Type != Expr.Types.Type.Ident)
        throw new ArgumentException($"'{docPath}' is not a document path.");
      // Operations are kept in the order Set was called.
      operations.Add(new UpdateOperation { Source = path.Identifier, Value = Json(value) });
      return this;
    }

    public override Result Execute()
    {
      var update = new Update { Collection = Collection, DataModel = DataModel, Operation = { operations } };
      update.Criteria = Criteria(update.Args);
      return Run(ClientMessages.Types.Type.CrudUpdate, update);
    }
  }

  public class RemoveStatement : FilterableStatement<RemoveStatement, Result>
  {
    internal RemoveStatement(Collection collection) : base(collection) { }

    public RemoveStatement Remove(string condition) => Where(condition);

    /// <summary>
    /// Replaces any earlier condition, binds the id and runs at once.
    /// </summary>
    public Result RemoveOne(object id) => Where("_id = :id").Bind("id", id).Execute();

    public override Result Execute()
    {
      var delete = new Delete { Collection = Collection, DataModel = DataModel };
      delete.Criteria = Criteria(delete.Args);
      return Run(ClientMessages.Types.Type.CrudDelete, delete);
    }
  }
}
