// Part of the X plugin stand-in (see Program.cs): the CRUD messages and the collection commands, done as SQL
// with bound values. A collection is a table with a JSON column doc and a stored, unique _id taken from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Google.Protobuf.Collections;
using Mysqlx;
using Mysqlx.Crud;
using Mysqlx.Datatypes;
using Mysqlx.Expr;
using Mysqlx.Notice;
using Mysqlx.Sql;
using MySqlConnector;

partial class XSession
{
  private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

  private static string Table(Collection collection) => Quote(collection.Schema) + "." + Quote(collection.Name);

  partial void HandleCrud(ClientMessages.Types.Type type, byte[] payload)
  {
    var command = new MySqlCommand { Connection = db };
    switch (type)
    {
      // Only projection, criteria and limit are read here; ordering and grouping in the message
      // are ignored, unlike the X plugin, which applies them.
      case ClientMessages.Types.Type.CrudFind:
        var find = Find.Parser.ParseFrom(payload);
        bool document = find.DataModel == DataModel.Document;
        string columns = document ? "doc" : find.Projection.Count == 0 ? "*" :
          string.Join(", ", find.Projection.Select(p => Sql(p.Source, command, find.Args, false) + (p.Alias.Length > 0 ? " AS " + Quote(p.Alias) : "")));
        command.CommandText = $"SELECT {columns} FROM {Table(find.Collection)}" + Where(find.Criteria, command, find.Args, document)
          + Limit(find.Limit);
        break;
      case ClientMessages.Types.Type.CrudInsert:
        var insert = Insert.Parser.ParseFrom(payload);
        if (insert.DataModel == DataModel.Document)
        {
          // a document without _id is given one
          var documents = insert.Row.Select(row => JsonNode.Parse(row.Field[0].Literal.VOctets.Value.ToStringUtf8())).ToList();
          foreach (JsonNode d in documents.Where(d => d["_id"] == null))
            d["_id"] = Guid.NewGuid().ToString("N");
          command.CommandText = $"INSERT INTO {Table(insert.Collection)} (doc) VALUES " +
            string.Join(", ", documents.Select(d => "(" + Param(command, d.ToJsonString()) + ")"));
        }
        else
          command.CommandText = $"INSERT INTO {Table(insert.Collection)} ({string.Join(", ", insert.Projection.Select(Quote))}) VALUES " +
            string.Join(", ", insert.Row.Select(row => "(" + string.Join(", ", row.Field.Select(f => Sql(f, command, null, false))) + ")"));
        break;
      case ClientMessages.Types.Type.CrudUpdate:
        var update = Update.Parser.ParseFrom(payload);
        // Every operation becomes a JSON_SET whatever its type, so removes and array appends act
        // as sets here, unlike the X plugin.
        string set = update.DataModel == DataModel.Document
          ? "doc = JSON_SET(doc, " + string.Join(", ", update.Operation.Select(o =>
            Param(command, Path(o.Source)) + ", JSON_EXTRACT(" + Param(command, o.Value.Literal.VOctets.Value.ToStringUtf8()) + ", '$')")) + ")"
          : string.Join(", ", update.Operation.Select(o => Quote(o.Source.Name) + " = " + Sql(o.Value, command, update.Args, false)));
        command.CommandText = $"UPDATE {Table(update.Collection)} SET {set}" +
          Where(update.Criteria, command, update.Args, update.DataModel == DataModel.Document) + Limit(update.Limit);
        break;
      case ClientMessages.Types.Type.CrudDelete:
        var delete = Delete.Parser.ParseFrom(payload);
        command.CommandText = $"DELETE FROM {Table(delete.Collection)}" +
          Where(delete.Criteria, command, delete.Args, delete.DataModel == DataModel.Document) + Limit(delete.Limit);
        break;
    }
    SendResults(command);
  }

  /// <summary>
  /// Only the row count is used; an offset is ignored here, while the X plugin skips that many
  /// rows.
  /// </summary>
  private static string Limit(Mysqlx.Crud.Limit limit) => limit == null ? "" : " LIMIT " + limit.RowCount;

  private static string Where(Expr criteria, MySqlCommand command, RepeatedField<Scalar> args, bool document) =>
    criteria == null ? "" : " WHERE " + Sql(criteria, command, args, document);

  private static string Param(MySqlCommand command, object value)
  {
    command.Parameters.Add(new MySqlParameter { Value = value });
    return "?";
  }

  // $, then .member or [index] for each item
  private static string Path(ColumnIdentifier identifier) => "$" + string.Concat(identifier.DocumentPath.Select(item =>
    item.Type == DocumentPathItem.Types.Type.ArrayIndex ? $"[{item.Index}]" : "." + JsonValue.Create(item.Value).ToJsonString()));

  private static readonly Dictionary<string, string> Operators = new Dictionary<string, string>
  {
    ["=="] = "=", ["!="] = "<>", ["&&"] = "AND", ["||"] = "OR", ["like"] = "LIKE", ["not_like"] = "NOT LIKE",
    ["is"] = "IS", ["is_not"] = "IS NOT", ["<"] = "<", ["<="] = "<=", [">"] = ">", [">="] = ">=",
    ["+"] = "+", ["-"] = "-", ["*"] = "*", ["/"] = "/", ["%"] = "%"
  };

  // SQL for an expression; values, placeholders' values and document paths are bound
  private static string Sql(Expr expr, MySqlCommand command, RepeatedField<Scalar> args, bool document)
  {
    string Inner(Expr e) => Sql(e, command, args, document);
    switch (expr.Type)
    {
      case Expr.Types.Type.Literal:
        return expr.Literal.Type == Scalar.Types.Type.VNull ? "NULL" : Param(command, ToValue(expr.Literal));
      case Expr.Types.Type.Placeholder:
        return Param(command, ToValue(args[(int)expr.Position]));
      case Expr.Types.Type.Ident:
        if (!document)
          return Quote(expr.Identifier.Name);
        return "JSON_VALUE(doc, " + Param(command, Path(expr.Identifier)) + ")";
      case Expr.Types.Type.FuncCall:
        if (!Regex.IsMatch(expr.FunctionCall.Name.Name, "^[A-Za-z_][A-Za-z0-9_]*$"))
          throw new NotSupportedException("Not a function name: " + expr.FunctionCall.Name.Name);
        return expr.FunctionCall.Name.Name + "(" + string.Join(", ", expr.FunctionCall.Param.Select(Inner)) + ")";
      case Expr.Types.Type.Operator:
        var op = expr.Operator;
        if (op.Name == "*" && op.Param.Count == 0)
          return "*";
        // a document's value meets a number only where it is a JSON number, so that no text is converted (which
        // strict mode refuses in UPDATE and DELETE)
        bool numeric = document && op.Param.Any(p => IsNumber(p.Type == Expr.Types.Type.Placeholder ? args[(int)p.Position] : p.Literal));
        var param = op.Param.Select(p => !numeric || p.Type != Expr.Types.Type.Ident ? Inner(p) :
          "IF(JSON_TYPE(JSON_EXTRACT(doc, " + Param(command, Path(p.Identifier)) + ")) IN ('INTEGER', 'DOUBLE'), " + Inner(p) + ", NULL)").ToList();
        if (op.Name == "in" || op.Name == "not_in")
          return $"({param[0]} {(op.Name == "in" ? "IN" : "NOT IN")} ({string.Join(", ", param.Skip(1))}))";
        if (op.Name == "not")
          return $"(NOT {param[0]})";
        if (op.Name == "sign_minus")
          return $"(-{param[0]})";
        if (param.Count == 2 && Operators.TryGetValue(op.Name, out string sql))
          return $"({param[0]} {sql} {param[1]})";
        break;
    }
    throw new NotSupportedException("Expression not supported here: " + expr.Type);
  }

  private static bool IsNumber(Scalar value) => value != null && value.Type is Scalar.Types.Type.VSint or Scalar.Types.Type.VUint
    or Scalar.Types.Type.VDouble or Scalar.Types.Type.VFloat;

  // the commands of namespace mysqlx; arguments are the schema, then the collection and the rest
  private void Admin(StmtExecute statement)
  {
    var args = statement.Args.Select(a => ToValue(a.Scalar)?.ToString()).ToArray();
    var command = new MySqlCommand { Connection = db };
    string table = args.Length > 1 ? Quote(args[0]) + "." + Quote(args[1]) : null;
    switch (statement.Stmt.ToStringUtf8())
    {
      case "create_collection":
        command.CommandText = $"CREATE TABLE {table} (doc JSON NOT NULL, _id VARCHAR(64) AS (JSON_VALUE(doc, '$._id')) STORED, UNIQUE KEY (_id))";
        break;
      case "drop_collection":
        command.CommandText = $"DROP TABLE IF EXISTS {table}";
        break;
      case "list_objects":
        // a collection is a table with the columns doc and _id (and those its indexes add)
        command.CommandText = "SELECT t.TABLE_NAME AS name, IF(t.TABLE_TYPE = 'VIEW', 'VIEW', IF(SUM(c.COLUMN_NAME IN ('doc', '_id')) = 2, " +
          "'COLLECTION', 'TABLE')) AS type FROM information_schema.TABLES t JOIN information_schema.COLUMNS c " +
          "ON c.TABLE_SCHEMA = t.TABLE_SCHEMA AND c.TABLE_NAME = t.TABLE_NAME WHERE t.TABLE_SCHEMA = ? GROUP BY t.TABLE_NAME, t.TABLE_TYPE";
        Param(command, args[0]);
        break;
      case "create_collection_index":
        // each field becomes a generated column $ix_<index>_<n>, and the index covers them
        var fields = JsonNode.Parse(args[3])["fields"].AsArray();
        var columns = fields.Select((f, i) => Quote($"$ix_{args[2]}_{i}")).ToList();
        var definitions = fields.Select((f, i) =>
        {
          string type = (string)f["type"] ?? "TEXT(64)", path = (string)f["field"];
          if (!Regex.IsMatch(type, @"^[A-Za-z]+( UNSIGNED)?(\(\d+(,\d+)?\))?$") || !Regex.IsMatch(path, @"^\$(\.\w+|\[\d+\])*$"))
            throw new NotSupportedException($"Index field not supported: {path} {type}");
          return $"ADD COLUMN {columns[i]} {Regex.Replace(type, "^TEXT", "VARCHAR")} AS (JSON_VALUE(doc, '{path}')) VIRTUAL";
        });
        command.CommandText = $"ALTER TABLE {table} {string.Join(", ", definitions)}, ADD INDEX {Quote(args[2])} ({string.Join(", ", columns)})";
        break;
      case "drop_collection_index":
        command.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ? AND COLUMN_NAME LIKE ?";
        Param(command, args[0]);
        Param(command, args[1]);
        Param(command, $"$ix\\_{args[2].Replace("_", "\\_")}\\_%");
        var generated = new List<string>();
        using (var reader = command.ExecuteReader())
          while (reader.Read())
            generated.Add(", DROP COLUMN " + Quote(reader.GetString(0)));
        command = new MySqlCommand($"ALTER TABLE {table} DROP INDEX {Quote(args[2])}{string.Concat(generated)}", db);
        break;
      default:
        throw new NotSupportedException("Unknown command: " + statement.Stmt.ToStringUtf8());
    }
    SendResults(command);
  }
}
