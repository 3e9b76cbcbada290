using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlX.XDevAPI;

namespace MySqlX.Common
{
  internal static class Tools
  {
    // an object's public properties, objects, documents and arrays within taken the same way
    public static Dictionary<string, object> GetDictionaryFromAnonymous(object value)
    {
      return value.GetType().GetProperties().ToDictionary(p => p.Name, p => DbDoc.Plain(p.GetValue(value)));
    }

    // strings and dictionaries are values as they are
    public static object Plain(object value)
    {
      if (value is IList list)
        return list.Cast<object>().Select(DbDoc.Plain).ToList();
      return value != null && value.GetType().IsClass && !(value is string || value is IDictionary) ? GetDictionaryFromAnonymous(value) : value;
    }

    // the builder quotes a value that holds ';' or '='
    public static string ToConnectionString(object value)
    {
      var builder = new DbConnectionStringBuilder();
      foreach (var option in GetDictionaryFromAnonymous(value))
        builder[option.Key] = option.Value;
      return builder.ConnectionString;
    }
  }
}
