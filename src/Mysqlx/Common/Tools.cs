using System.Collections.Generic;
using System.Linq;

namespace MySqlX.Common
{
  internal static class Tools
  {
    // an anonymous object's properties, objects within taken the same way
    public static Dictionary<string, object> GetDictionaryFromAnonymous(object value)
    {
      return value.GetType().GetProperties().ToDictionary(p => p.Name, p =>
      {
        object v = p.GetValue(value);
        return v != null && v.GetType().Name.Contains("AnonymousType") ? GetDictionaryFromAnonymous(v) : v;
      });
    }

    public static string ToConnectionString(object value)
    {
      return string.Join(";", GetDictionaryFromAnonymous(value).Select(p => p.Key + "=" + p.Value));
    }
  }
}
