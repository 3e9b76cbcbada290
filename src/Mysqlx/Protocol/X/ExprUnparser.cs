/*
 * Turns an X protocol expression tree back into readable expression text. ExprToString switches on
 * the node type and calls itself on child nodes, so nested operators, calls, arrays and objects
 * come out fully parenthesized or bracketed. Schema, identifier and function names pass through
 * QuoteIdentifier, which checks the static reserved-word set filled once by the static
 * constructor. String literals pass through EscapeLiteral, and object keys pass through
 * QuoteJsonKey. Node and scalar types with no branch throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using Mysqlx.Datatypes;
using Mysqlx;
using Mysqlx.Expr;
using System.Data;
using System.Linq;

namespace MySqlX.Protocol.X
{
  internal class ExprUnparser
  {
    // set of reserved keywords.
    static HashSet<string> _reservedWords;

    /// <summary>
    /// Runs once before first use, so every QuoteIdentifier call sees the filled set. The default
    /// string comparer is case-sensitive, so "and" is not treated as reserved.
    /// </summary>
    static ExprUnparser()
    {
      _reservedWords = new HashSet<string>();

      _reservedWords.Add("ALL");
      _reservedWords.Add("AND");
    }

    /// <summary>
    /// Escapes the string by converting \n \r \ ' and " into \\n \\r \\\\ \' and \\" respectively
    /// </summary>
    public static string EscapeLiteral(string s)
    {
      // Each character is copied or replaced in one pass; for example, it's "x" becomes it\'s
      // \"x\". A null input throws at the foreach.
      var result = new StringBuilder();
      foreach (var ch in s)
      {
        switch (ch)
        {
          case '\n':
            result.Append("\\n");
            break;
          case '\r':
            result.Append("\\r");
            break;
          case '\\':
            result.Append(@"\\");
            break;
          case '\'':
            result.Append("\\'");
            break;
          case '\"':
            result.Append("\\\"");
            break;
          default:
            result.Append(ch);
            break;
        }
      }
      return result.ToString();
    }

    /// <summary>
    /// Quotes the identifier when it holds whitespace or is a reserved word
    /// </summary>
    /// <param name="ident"></param>
    public static string QuoteIdentifier(string ident)
    {
      // Only space, newline and tab count as whitespace here, so "my col" becomes `my col`, "AND"
      // becomes `AND`, and "name" is returned unchanged.
      if (ident.IndexOfAny(new char[] { ' ', '\n', '\t' }) != -1 || _reservedWords.Contains(ident))
        return "`" + ident + "`";
      return ident;
    }

    /// <summary>
    /// Wraps the key in double quotes as given; ExprToString uses it for object field names.
    /// </summary>
    public static string QuoteJsonKey(string key)
    {
      return "\"" + key + "\"";
    }

    /// <summary>
    /// Identifies a document path member
    /// </summary>
    public static string QuoteDocumentPathMember(string member)
    {
      // An empty member throws here because index 0 is read. Any member starting with '*', '[' or
      // ']' is returned untouched, and this includes "**".
      if (member[0] == '*' || member[0] == '[' || member[0] == ']') return member;
      if (member != "**") return QuoteIdentifier(member);
      return member;
    }

    /// <summary>
    /// Gets the string representation of this expression
    /// </summary>
    public static string ExprToString(Mysqlx.Expr.Expr e)
    {
      // Each branch returns the finished text for its node; child nodes are rendered by recursion.
      switch (e.Type)
      {
        case Expr.Types.Type.Ident:
          {
            var id = e.Identifier;
            var sb = new StringBuilder();
            if (id.SchemaName != null)
            {
              sb.Append(QuoteIdentifier(id.SchemaName));
              sb.Append('.');
            }
            sb.Append(QuoteIdentifier(id.Name));
            // Each path item is followed by a dot, and the final dot is cut afterwards. Example:
            // name doc with path [Member a, ArrayIndex 2] builds "doc.`a`.[2]." and ends as
            // doc.`a`.[2].
            if (id.DocumentPath != null && id.DocumentPath.Count > 0)
            {
              sb.Append('.');
              foreach (var item in id.DocumentPath)
              {
                if (item.Type == DocumentPathItem.Types.Type.ArrayIndex)
                  sb.Append($"[{item.Index}]");
                else if (item.Type == DocumentPathItem.Types.Type.ArrayIndexAsterisk)
                  sb.Append("[*]");
                else if (item.Type == DocumentPathItem.Types.Type.Member && item.Value != "**")
                  sb.Append($"`{item.Value}`");
                else if (item.Type == DocumentPathItem.Types.Type.Member)
                  sb.Append(item.Value);
                else sb.Append(item.Value);
                sb.Append('.');
              }
              // Safe because Count > 0 guarantees at least one separator was appended.
              sb.Length -= 1;
            }
            return sb.ToString();
          }
        case Expr.Types.Type.Literal:
          {
            var lit = e.Literal;
            var val = String.Empty;
            switch (lit.Type)
            {
              case Scalar.Types.Type.VBool:
                val = lit.VBool ? "TRUE" : "FALSE";
                break;
              case Scalar.Types.Type.VNull: val = "NULL"; break;
              // Octets are decoded as UTF-8 and put in double quotes without escaping.
              case Scalar.Types.Type.VOctets: val = $"\"{UTF8Encoding.UTF8.GetString(lit.VOctets.Value.ToByteArray())}\""; break;
              case Scalar.Types.Type.VDouble:
                {
                  // Invariant culture keeps '.' as the decimal mark. A whole value such as 3.0
                  // prints as "3", has no '.', and so becomes CAST(3 as DOUBLE), which keeps it
                  // typed as a double.
                  var d = lit.VDouble.ToString(CultureInfo.InvariantCulture);
                  if (d.Contains('.'))
                    val = d;
                  else
                    val = $"CAST({d} as DOUBLE)";
                  break;
                }
              case Scalar.Types.Type.VSint:
                val = $"CAST({lit.VSignedInt} as SIGNED)";
                break;
              case Scalar.Types.Type.VUint:
                val = $"CAST({lit.VUnsignedInt} as UNSIGNED)";
                break;
              case Scalar.Types.Type.VString:
                // The collation is appended only when non-zero, as its numeric id, e.g. 'abc'
                // COLLATE 33.
                val = $"'{EscapeLiteral(lit.VString.Value.ToStringUtf8())}'";
                if (lit.VString.Collation != 0)
                  val += $" COLLATE {lit.VString.Collation}";
                break;
              default:
                throw new NotSupportedException($"Unknown value type.");
            }
            return val;
          }
        case Expr.Types.Type.FuncCall:
          var sb2 = new StringBuilder();
          var fcall = e.FunctionCall;
          if (fcall.Name.SchemaName != null)
            sb2.Append(QuoteIdentifier(fcall.Name.SchemaName) + '.');
          sb2.Append(QuoteIdentifier(fcall.Name.Name));
          sb2.Append('(');
          // Arguments are joined by commas with no spaces, e.g. concat(a,b).
          sb2.Append(String.Join(",", fcall.Param.Select(p => ExprToString(p))));
          sb2.Append(')');
          return sb2.ToString();
        case Expr.Types.Type.Operator:

          {
            var op = e.Operator;
            // Unary names starting with sign, ** or & are written directly before the operand.
            // Other unary names are parenthesized with a space, as in (not x).
            if (op.Param.Count == 1)
            {
              if (op.Name.StartsWith("sign") || op.Name.StartsWith("**") ||
                  op.Name.StartsWith("&"))
                return $"{op.Name}{ExprToString(op.Param[0])}";
              return $"({op.Name} {ExprToString(op.Param[0])})";
            }
            else if (op.Param.Count == 2)
            {
              // For example, a greater-than node with operands a and 1 renders as (a > CAST(1 as
              // SIGNED)).
              return $"({ExprToString(op.Param[0])} {op.Name} {ExprToString(op.Param[1])})";
            }
            else if (op.Param.Count == 3)
            {
              // a range test joins its bounds with AND, as in (a between 1 AND 3)
              string join = op.Name.EndsWith("between") ? " AND " : " ";
              // Operand counts of zero or more than three fall through to the throw below.
              return $"({ExprToString(op.Param[0])} {op.Name} {ExprToString(op.Param[1])}{join}{ExprToString(op.Param[2])})";
            }
            else
              throw new NotSupportedException($"Unknown operator call: {op.Name}");
          }
        case Expr.Types.Type.Array:
          {
            // Elements are rendered recursively and comma-joined inside square brackets, e.g.
            // [TRUE,NULL].
            var items = e.Array;
            // ARRAY ( expr[, expr] ...)
            return $"[{String.Join(",", items.Value.Select(i => ExprToString(i)))}]";
          }
        case Expr.Types.Type.Variable:
          {
            var val = e.Variable;
            return $"&{val}";
          }
        case Expr.Types.Type.Placeholder:
          {
            // Placeholders render by position, e.g. :0.
            return $":{e.Position}";
          }
        case Expr.Types.Type.Object:
          var objs = e.Object;
          // Doubled braces emit literal braces, so one field a holding TRUE renders as {"a":TRUE}.
          return $"{{{String.Join(",", objs.Fld.Select(f => $"{QuoteJsonKey(f.Key)}:{ExprToString(f.Value)}"))}}}";
        default:
          throw new NotSupportedException($"Unknown Expr.Type {e.Type}");
      }
    }
  }
}
