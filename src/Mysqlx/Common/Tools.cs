using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MySqlX.Common
{
  internal static class Tools
  {
    // an anonymous object's properties, anonymous objects and arrays within taken the same way
    public static Dictionary<string, object> GetDictionaryFromAnonymous(object value)
    {
      return value.GetType().GetProperties().ToDictionary(p => p.Name, p => Plain(p.GetValue(value)));
    }

    public static object Plain(object value)
    {
      if (value is IList list)
        return list.Cast<object>().Select(Plain).ToList();
      return value != null && value.GetType().Name.StartsWith("<>f__AnonymousType") ? GetDictionaryFromAnonymous(value) : value;
    }

    public static string ToConnectionString(object value)
    {
      return string.Join(";", GetDictionaryFromAnonymous(value).Select(p => p.Key + "=" + p.Value));
    }
  }
}
