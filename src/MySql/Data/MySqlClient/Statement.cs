using System.Collections.Generic;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// A text command: the SQL with its parameters' values written in place of their names.
  /// </summary>
  internal class Statement
  {
    protected MySqlCommand command;
    protected string commandText;

    public Statement(MySqlCommand command, string text)
    {
      this.command = command;
      commandText = text;
    }

    protected Driver Driver => command.Connection.driver;

    protected MySqlParameterCollection Parameters => command.Parameters;

    public virtual void Execute()
    {
      var packet = new MySqlPacket(Driver.Encoding);
      packet.WriteByte(0x03);  // COM_QUERY
      List<string> parts = SplitParameters(commandText);
      for (int i = 0; i < parts.Count; i++)
      {
        MySqlParameter parameter = i % 2 == 1 ? Parameters.Find(parts[i]) : null;
        if (parameter == null)
          packet.WriteStringNoNull(parts[i]);
        else
          parameter.Serialize(packet, false);
      }
      Driver.SendQuery(packet);
    }

    // a text command is sent whole, so nothing is left to run
    public virtual bool ExecuteNext() => false;

    // runs when the command's reader closes
    public virtual void Close() { }

    /// <summary>
    /// Splits SQL into text and the parameter names (@name, ?name, or a lone ?) found outside quotes and
    /// comments: text at even indexes, names at odd ones.
    /// </summary>
    internal static List<string> SplitParameters(string sql)
    {
      var parts = new List<string>();
      int start = 0;
      char quote = '\0';
      for (int i = 0; i < sql.Length; i++)
      {
        char c = sql[i];
        char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
        if (quote != '\0')
        {
          if (c == '\\')
            i++;
          else if (c == quote)
            quote = '\0';
        }
        else if (c == '\'' || c == '"' || c == '`')
          quote = c;
        else if (c == '#' || (c == '-' && next == '-'))
          i = End(sql.IndexOf('\n', i), sql.Length);
        else if (c == '/' && next == '*')
          i = End(sql.IndexOf("*/", i + 2), sql.Length) + 1;
        else if (c == '@' && next == '@')
          i++;
        else if (c == '@' || c == '?')
        {
          int end = i + 1;
          while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_' || sql[end] == '$'))
            end++;
          if (end == i + 1 && c == '@')
            continue;
          parts.Add(sql.Substring(start, i - start));
          parts.Add(sql.Substring(i, end - i));
          start = end;
          i = end - 1;
        }
      }
      parts.Add(sql.Substring(start));
      return parts;
    }

    private static int End(int index, int length) => index < 0 ? length : index;
  }
}
