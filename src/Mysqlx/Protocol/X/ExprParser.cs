/*
 * Parses condition text in two stages. The constructor tokenizes the whole string, then Parse
 * walks the tokens by recursive descent, with one method per precedence level from Or down to
 * Atom, each calling the next tighter one. The shared index points at the next token, and Take
 * advances it only on a match. Placeholders grows as :names are met. Errors throw
 * ArgumentException naming what was expected and what was found, with its position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mysqlx.Expr;

namespace MySqlX.Protocol.X
{
  /// <summary>
  /// Turns condition text into an expression tree: or/and/not, comparisons, like, in, is [not] null,
  /// arithmetic, literals, :name placeholders, function calls, and document paths (a.b, $.a[0]) or, for
  /// tables, column names.
  /// </summary>
  internal class ExprParser
  {
    private readonly string text;
    private readonly bool isDocument;
    /// <summary>
    /// Each token keeps its text, its start in the text for error messages, and whether it began
    /// with a letter or '_'. '$' and backquoted names are not words, so they never match keywords.
    /// </summary>
    private readonly List<(string text, int position, bool isWord)> tokens = new List<(string, int, bool)>();
    private int index;

    public ExprParser(string text, bool isDocument = true)
    {
      this.text = text;
      this.isDocument = isDocument;
      Tokenize();
    }

    // the placeholders' names, lower-cased, in the order of their positions
    public List<string> Placeholders { get; } = new List<string>();

    public Expr Parse()
    {
      Expr expr = Or();
      // Tokens left over mean the text holds more than one expression, as in "a b".
      if (index < tokens.Count)
        Fail("the end of the expression");
      return expr;
    }

    private void Tokenize()
    {
      for (int i = 0; i < text.Length;)
      {
        char c = text[i];
        int start = i;
        if (char.IsWhiteSpace(c))
        {
          i++;
          continue;
        }
        if (char.IsLetter(c) || c == '_' || c == '$')
          while (++i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) { }
        else if (char.IsDigit(c))
          while (++i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' ||
            char.ToLowerInvariant(text[i]) == 'e' || ((text[i] == '-' || text[i] == '+') && char.ToLowerInvariant(text[i - 1]) == 'e'))) { }
        else if (c == '\'' || c == '"' || c == '`')
        {
          while (++i < text.Length && text[i] != c)
            if (text[i] == '\\')
              i++;
          // The i++ steps past the closing quote; reaching the end first means no closing quote
          // was found.
          if (i++ >= text.Length)
            throw new ArgumentException($"The expression '{text}' has a string that does not end, from position {start}.");
        }
        else if (i + 1 < text.Length && System.Array.IndexOf(new[] { "==", "!=", "<>", "<=", ">=", "&&", "||" }, text.Substring(i, 2)) >= 0)
          i += 2;
        else
          i++;
        tokens.Add((text.Substring(start, i - start), start, char.IsLetter(c) || c == '_'));
      }
    }

    private string Peek => index < tokens.Count ? tokens[index].text : null;

    private bool PeekWord(string word) => index < tokens.Count && tokens[index].isWord && string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase);

    private bool Take(params string[] options)
    {
      foreach (string option in options)
        if (Peek == option || (char.IsLetter(option[0]) && PeekWord(option)))
        {
          index++;
          return true;
        }
      return false;
    }

    private void Expect(string token)
    {
      if (!Take(token))
        Fail("'" + token + "'");
    }

    private void Fail(string expected)
    {
      string found = index < tokens.Count ? $"'{Peek}' at position {tokens[index].position}" : "the end";
      throw new ArgumentException($"The expression '{text}' has an error: expected {expected}, found {found}.");
    }

    private static Expr Operator(string name, params Expr[] param) =>
      new Expr { Type = Expr.Types.Type.Operator, Operator = new Operator { Name = name, Param = { param } } };

    private Expr Or()
    {
      Expr left = And();
      // The loop nests to the left: "a or b or c" becomes ||(||(a, b), c).
      while (Take("||", "or"))
        left = Operator("||", left, And());
      return left;
    }

    private Expr And()
    {
      Expr left = Not();
      while (Take("&&", "and"))
        left = Operator("&&", left, Not());
      return left;
    }

    /// <summary>
    /// Not sits above Comparison, so "not a = b" negates the whole comparison.
    /// </summary>
    private Expr Not() => Take("not", "!") ? Operator("not", Not()) : Comparison();

    private Expr Comparison()
    {
      Expr left = Additive();
      // Only one comparison is taken, so "a < b < c" leaves "< c" behind and Parse fails. Both =
      // and == give ==, and <> gives !=.
      foreach (var (token, name) in new[] { ("==", "=="), ("=", "=="), ("!=", "!="), ("<>", "!="), ("<=", "<="), (">=", ">="), ("<", "<"), (">", ">") })
        if (Take(token))
          return Operator(name, left, Additive());
      if (Take("is"))
      {
        string name = Take("not") ? "is_not" : "is";
        Expect("null");
        return Operator(name, left, new Expr { Type = Expr.Types.Type.Literal, Literal = XProtocolEncoder.EncodeScalar(null) });
      }
      // A not at this point, after the left operand, must lead to like or in: "a not in (1)" gives
      // not_in.
      string not = Take("not") ? "not_" : "";
      if (Take("like"))
        return Operator(not + "like", left, Additive());
      if (Take("in"))
      {
        // The left operand is the first parameter, followed by each list item: "x in (1, 2)" gives
        // in(x, 1, 2).
        Expr list = Operator(not + "in", left);
        Expect("(");
        do
          list.Operator.Param.Add(Additive());
        while (Take(","));
        Expect(")");
        return list;
      }
      if (not.Length > 0)
        Fail("like or in");
      return left;
    }

    private Expr Additive()
    {
      Expr left = Multiplicative();
      // The operator is read before Take moves past it, and again after each right operand, so "a
      // - b - c" gives -(-(a, b), c).
      for (string op = Peek; Take("+", "-"); op = Peek)
        left = Operator(op, left, Multiplicative());
      return left;
    }

    private Expr Multiplicative()
    {
      Expr left = Unary();
      for (string op = Peek; Take("*", "/", "%"); op = Peek)
        left = Operator(op, left, Unary());
      return left;
    }

    /// <summary>
    /// Number tokens carry no sign, so "-1" becomes sign_minus over the literal 1, and "-a * b"
    /// applies the sign before the product.
    /// </summary>
    private Expr Unary() => Take("-") ? Operator("sign_minus", Unary()) : Atom();

    private Expr Atom()
    {
      if (index >= tokens.Count)
        Fail("a value");
      var (token, _, isWord) = tokens[index];
      if (Take("("))
      {
        Expr inner = Or();
        Expect(")");
        return inner;
      }
      if (Take(":"))
      {
        if (index >= tokens.Count || !tokens[index].isWord)
          Fail("a placeholder's name");
        // Names are lower-cased, so ":Id" and ":id" share one position.
        string name = tokens[index++].text.ToLowerInvariant();
        if (!Placeholders.Contains(name))
          Placeholders.Add(name);
        // A name keeps the position of its first appearance: ":a > :b or :a" gives 0, 1, 0.
        return new Expr { Type = Expr.Types.Type.Placeholder, Position = (uint)Placeholders.IndexOf(name) };
      }
      if (char.IsDigit(token[0]))
      {
        index++;
        // NumberStyles.None accepts only plain digits, so "12" is a long, "1.5e3" falls to double
        // as 1500, and "1.2.3" fits neither.
        object number = long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out long l) ? l :
          double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
        if (number == null)
          Fail("a number");
        return Literal(number);
      }
      if (token[0] == '\'' || token[0] == '"')
      {
        index++;
        // a backslash keeps the character after it, as in SQL, where \_ and \% stay for LIKE
        return Literal(System.Text.RegularExpressions.Regex.Replace(token.Substring(1, token.Length - 2), @"\\([^_%])", "$1"));
      }
      foreach (var (word, value) in new[] { ("true", (object)true), ("false", false), ("null", null) })
        if (Take(word))
          return Literal(value);
      // Other symbols and the six keywords cannot start a value; besides words, only $ and
      // backquoted names pass here.
      if ((!isWord && token != "$" && token[0] != '`') ||
        (isWord && System.Array.IndexOf(new[] { "and", "or", "not", "like", "in", "is" }, token.ToLowerInvariant()) >= 0))
        Fail("a value");
      index++;
      // Only a word followed by ( is a call; $ and backquoted names always become paths.
      if (isWord && Take("("))
      {
        var call = new FunctionCall { Name = new Identifier { Name = token } };
        // a lone *, as in count(*)
        if (Take("*"))
        {
          // The star is an operator named * with no parameters.
          call.Param.Add(Operator("*"));
          Expect(")");
        }
        else if (!Take(")"))
        {
          do
            call.Param.Add(Or());
          while (Take(","));
          Expect(")");
        }
        return new Expr { Type = Expr.Types.Type.FuncCall, FunctionCall = call };
      }
      return Path(token.Trim('`'));
    }

    private static Expr Literal(object value) => new Expr { Type = Expr.Types.Type.Literal, Literal = XProtocolEncoder.EncodeScalar(value) };

    // a document path, from $ or a first member; for tables a column's name
    private Expr Path(string first)
    {
      var identifier = new ColumnIdentifier();
      // For tables, . and [ are not consumed, so "a.b" leaves tokens behind and Parse fails.
      if (!isDocument)
        identifier.Name = first;
      else if (first != "$")
        identifier.DocumentPath.Add(new DocumentPathItem { Type = DocumentPathItem.Types.Type.Member, Value = first });
      while (isDocument && (Peek == "." || Peek == "["))
      {
        if (Take("."))
        {
          if (index >= tokens.Count || (!tokens[index].isWord && tokens[index].text[0] != '`'))
            Fail("a member's name");
          identifier.DocumentPath.Add(new DocumentPathItem { Type = DocumentPathItem.Types.Type.Member, Value = tokens[index++].text.Trim('`') });
          continue;
        }
        index++;
        // The index must be a plain non-negative integer; at the end of the text Peek is null and
        // TryParse fails.
        if (!uint.TryParse(Peek, out uint position))
          Fail("an array index");
        index++;
        identifier.DocumentPath.Add(new DocumentPathItem { Type = DocumentPathItem.Types.Type.ArrayIndex, Index = position });
        Expect("]");
      }
      return new Expr { Type = Expr.Types.Type.Ident, Identifier = identifier };
    }
  }
}
