/*
 * Buffers the rows of a relational result read from the X Protocol driver and exposes the column
 * metadata, the column labels and the rows, with lookup by position or by label. ReadItem is the
 * override used to fetch each row. It reads one protocol row, decodes every column by its type and
 * builds a Row with its own label-to-index map. When no row remains, it clears the buffered rows
 * and returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MySql.Data.MySqlClient;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Data;
using MySqlX.Protocol;
using MySqlX.XDevAPI.Common;

namespace MySqlX.XDevAPI.Relational
{
  public class InternalRowResult : BufferingResult<Row>
  {
    /// <summary>
    /// A new read-only wrapper over the driver's metadata array is created on every access.
    /// </summary>
    public ReadOnlyCollection<Column> Columns => new ReadOnlyCollection<Column>(_driver.Metadata);

    public int ColumnCount => _driver.Metadata.Length;

    /// <summary>
    /// Rebuilt on every access, so each IndexOf call builds a fresh list.
    /// </summary>
    public List<string> ColumnNames => _driver.Metadata.Select(o => o.ColumnLabel).ToList();
    public ReadOnlyCollection<Row> Rows => new ReadOnlyCollection<Row>(_data);

    public object this[int index] => ByPosition(index);

    private object ByPosition(int index)
    {
      long indx = index;
      // Negative indexes throw a MySqlException, while an index past the buffered rows fails in
      // the list indexer instead.
      if (indx < 0 || indx > uint.MaxValue) throw new MySqlException(ResourcesX.IndexParameterOutOfRange);

      return _data[(int)indx];
    }

    public int IndexOf(string name)
    {
      // List.IndexOf returns the first exact, case-sensitive match, so with duplicate labels the
      // earliest column wins.
      int index = ColumnNames.IndexOf(name);
      if (index < 0) throw new MySqlException(string.Format(ResourcesX.ReferenceByNameFailed, name));
      return index;
    }

    #region Protected methods
    protected override Row ReadItem(bool dumping)
    {
      var encoding = _driver.Encoding;
      var columnInfo = _driver.Metadata;
      var values = new object[ColumnCount];
      // Built per row, and a repeated label overwrites its earlier index, so Row's name lookup
      // returns the last such column.
      Dictionary<string, int> nameMap = new Dictionary<string, int>();

      Mysqlx.Resultset.Row row = _driver.Protocol.NextRow();
      // False means the protocol has no further row for this result.
      if (_driver.Protocol.HasResult)
      {
        for (int i = 0; i < ColumnCount; i++)
        {
          byte[] data = row.GetBytes(i);
          nameMap[columnInfo[i].ColumnLabel] = i;
          switch (columnInfo[i].ColumnType)
          {
            case ColumnType.Bytes:
              // Bytes columns with content type 1 or 3 and a trailing zero byte are always
              // decoded, even while dumping. For example, {0x41, 0x00} with content type 1 is
              // parsed. Other Bytes columns stay raw only when dumping.
              if ((columnInfo[i].ContentType == 1 || columnInfo[i].ContentType == 3) && (data.Length > 0 && data[data.Length - 1] == 0x00))
                values[i] = new XProtocolEncoder(encoding).ParseValue(data, columnInfo[i].ColumnType);
              else if (dumping)
                values[i] = data;
              else
              {
                values[i] = new XProtocolEncoder(encoding).ParseValue(data, columnInfo[i].ColumnType);
              }
              break;
            case ColumnType.Time:
              // Time values bypass the encoder and are decoded by XTableRow.ProcessTimeArray.
              values[i] = XTableRow.ProcessTimeArray(data);
              break;
            default:
              values[i] = new XProtocolEncoder(encoding).ParseValue(data, columnInfo[i].ColumnType);
              break;
          }
        }
        return new Row(nameMap, values);
      }
      _data.Clear();
      return null;
    }
    #endregion
  }
}
