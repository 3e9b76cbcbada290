/*
 * Converts a string to upper or lower case with the invariant culture, returning null for null.
 */
namespace MySql.Data.Common
{
  public class StringUtility
  {
    public static string ToUpperInvariant(string s)
    {
      return s == null ? null : s.ToUpperInvariant();
    }

    public static string ToLowerInvariant(string s)
    {
      return s == null ? null : s.ToLowerInvariant();
    }
  }
}
