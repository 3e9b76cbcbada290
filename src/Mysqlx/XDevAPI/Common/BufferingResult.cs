using System.Collections.Generic;
using System.Linq;
using Mysqlx;
using Mysqlx.Resultset;
using Mysqlx.Sql;
using MySqlX.Protocol;
using MySqlX.Sessions;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.XDevAPI.Common
{
  /// <summary>
  /// A statement's result, read whole when the statement runs: its result sets' items, the counts its notices
  /// gave.
  /// </summary>
  public abstract class BufferingResult<T> where T : class
  {
    internal XResultDriver _driver;
    protected List<T> _data = new List<T>();
    private readonly List<(Column[] columns, List<T> items)> _resultSets = new List<(Column[], List<T>)>();
    private int _resultSet, _position = -1;
    private bool _fetched;

    internal BufferingResult() { }

    protected abstract T ReadItem(bool dumping);

    public long RecordsAffected { get; private set; }

    public long AutoIncrementValue { get; private set; }

    // reads each result set, then the statement's end; dumping keeps binary values as their bytes
    internal void Load(XInternalSession session, bool dumping)
    {
      XProtocol protocol = session.Protocol;
      _driver = new XResultDriver(protocol, session.Encoding);
      while (protocol.PeekType() == ServerMessages.Types.Type.ResultsetColumnMetaData)
      {
        var columns = new List<Column>();
        while (protocol.PeekType() == ServerMessages.Types.Type.ResultsetColumnMetaData)
          columns.Add(new Column(protocol.Read(ServerMessages.Types.Type.ResultsetColumnMetaData, ColumnMetaData.Parser)));
        _driver.Metadata = columns.ToArray();
        var items = new List<T>();
        for (T item; (item = ReadItem(dumping)) != null;)
          items.Add(item);
        _resultSets.Add((_driver.Metadata, items));
        // the end of the rows, whether more result sets follow or not
        protocol.Read(protocol.PeekType(), FetchDone.Parser);
      }
      protocol.Read(ServerMessages.Types.Type.SqlStmtExecuteOk, StmtExecuteOk.Parser);
      RecordsAffected = (long)protocol.RowsAffected;
      AutoIncrementValue = (long)protocol.LastInsertId;
      NextResultSet();
    }

    // the next result set's columns and items become current
    internal bool NextResultSet()
    {
      if (_resultSet >= _resultSets.Count)
      {
        _data = new List<T>();
        return false;
      }
      (_driver.Metadata, _data) = _resultSets[_resultSet++];
      _position = -1;
      return true;
    }

    public bool Next()
    {
      if (_position + 1 >= _data.Count)
        return false;
      _position++;
      _fetched = false;
      return true;
    }

    public T Current => _position >= 0 && _position < _data.Count ? _data[_position] : null;

    // the item Next moved to, if not fetched yet; otherwise the one after it
    public T FetchOne()
    {
      if ((_position < 0 || _fetched) && !Next())
        return null;
      _fetched = true;
      return Current;
    }

    public List<T> FetchAll()
    {
      var items = new List<T>();
      while (Next())
        items.Add(Current);
      return items;
    }

    internal bool Read() => Next();

    internal T GetCurrentRow() => Current;
  }

  public abstract class BaseStatement<TResult>
  {
    protected BaseSession session;

    internal BaseStatement(BaseSession session)
    {
      this.session = session;
    }

    public abstract TResult Execute();
  }
}
