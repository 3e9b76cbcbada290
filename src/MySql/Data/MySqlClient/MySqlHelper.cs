using System;
using System.Diagnostics;
using System.Text;

namespace MySql.Data.MySqlClient
{
  public static class MySqlHelper
  {
    /// <summary>
    /// Escapes quotes and backslashes so that the value can stand inside a quoted SQL string.
    /// </summary>
    public static string EscapeString(string value)
    {
      var sb = new StringBuilder();
      foreach (char c in value)
      {
        if (c == '\'' || c == '"' || c == '\\')
          sb.Append('\\');
        sb.Append(c);
      }
      return sb.ToString();
    }
  }

  internal static class MySqlTrace
  {
    public static void LogError(int id, string msg) => Trace.TraceError("{0}: {1}", id, msg);
  }

  /// <summary>
  /// Base of the interceptors a connection loads from the type names in its settings.
  /// </summary>
  internal abstract class Interceptor
  {
    protected MySqlConnection connection;

    protected Interceptor(MySqlConnection connection)
    {
      this.connection = connection;
    }

    // creates each type named in the list, separated by ';'
    internal void LoadInterceptors(string interceptors)
    {
      foreach (string name in interceptors.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        AddInterceptor(Activator.CreateInstance(Type.GetType(ResolveType(name), true)));
    }

    protected abstract void AddInterceptor(object o);

    protected abstract string ResolveType(string nameOrType);
  }
}
