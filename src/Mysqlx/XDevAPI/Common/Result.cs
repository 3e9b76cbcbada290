using System;
using MySqlX.Protocol;

namespace MySqlX.XDevAPI.Common
{
  /// <summary>
  /// The documents a statement read, or the count of those it changed.
  /// </summary>
  public class Result : BufferingResult<DbDoc>, IDisposable
  {
    protected override DbDoc ReadItem(bool dumping)
    {
      Mysqlx.Resultset.Row row = _driver.Protocol.NextRow();
      return row == null ? null : new DbDoc(new XProtocolEncoder(_driver.Encoding).ParseValue(row.GetBytes(0), _driver.Metadata[0].Type));
    }

    // what a find matched, otherwise what the statement changed
    public long DocumentsAffected => _driver.Metadata.Length > 0 ? _data.Count : RecordsAffected;

    // the whole result was read when the statement ran
    public void Dispose() { }
  }
}
