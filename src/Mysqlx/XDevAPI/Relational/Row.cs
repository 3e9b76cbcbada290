/*
 * Holds one decoded row: values by column position plus a label-to-index map, so a value can be
 * read either way.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using MySqlX.Data;
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.Relational
{
  public class Row
  {
    internal object[] Values;
    private Dictionary<string, int> NameMap;

    internal Row(Dictionary<string, int> nameMap, object[] values)
    {
      NameMap = nameMap;
      Values = values;
    }

    public object this[int index] => Values[index];

    /// <summary>
    /// A plain cast, so a non-string value throws InvalidCastException.
    /// </summary>
    public string GetString(string name) => (string)this[name];

    public object this[string name]
    {
      get
      {
        int index;
        // Exact dictionary lookup, and an unknown label throws a MySqlException.
        if (NameMap.TryGetValue(name, out index))
          return this[index];

        throw new MySqlException(string.Format(ResourcesX.ReferenceByNameFailed, name));
      }
    }
  }
}
