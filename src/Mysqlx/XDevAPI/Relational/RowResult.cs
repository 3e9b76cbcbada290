/*
 * Sealed result that adds nothing to the inherited buffered row access.
 */
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.Relational
{
  public sealed class RowResult : InternalRowResult
  {
  }
}
