/*
 * HasData reports whether column metadata is present, and NextResult advances to the next result
 * set.
 */
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.Relational
{
  public class SqlResult : InternalRowResult
  {
    public bool HasData => _driver.Metadata.Length > 0;

    public bool NextResult()
    {
      return NextResultSet();
    }
  }
}
