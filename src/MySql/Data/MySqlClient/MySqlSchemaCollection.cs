using System;
using System.Collections.Generic;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Rows of schema information, each a set of named values.
  /// </summary>
  internal class MySqlSchemaCollection
  {
    public List<MySqlSchemaRow> Rows { get; } = new List<MySqlSchemaRow>();
  }

  internal class MySqlSchemaRow
  {
    private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public object this[string name]
    {
      get { return values.TryGetValue(name, out object value) ? value : null; }
      set { values[name] = value; }
    }
  }
}
