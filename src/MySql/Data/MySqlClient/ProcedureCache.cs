using System.Collections.Generic;
using System.Data.Common;


namespace MySql.Data.MySqlClient
{
  internal class ProcedureCacheEntry
  {
    public MySqlSchemaCollection procedure;
    public MySqlSchemaCollection parameters;
  }

  /// <summary>
  /// Implements a mini cache for stored procedure items
  /// </summary>
  internal class ProcedureCache
  {
    private readonly Dictionary<int, ProcedureCacheEntry> cache;
    private readonly Queue<int> queue;
    /// <summary>
    /// The size given to the constructor; readonly, so it cannot change afterwards.
    /// </summary>
    private readonly int maxSize;

    /// <summary>
    /// The dictionary is pre-sized at twice the size and the queue at the size itself. For size 25
    /// that is 50 and 25 slots, so neither grows while holding up to 25 keys.
    /// </summary>
    public ProcedureCache(int size)
    {
      cache = new Dictionary<int, ProcedureCacheEntry>((int)(size * 2));
      queue = new Queue<int>(size);
      maxSize = size;
    }

    public ProcedureCacheEntry GetProcedure(MySqlConnection conn, string spName, string cacheKey)
    {
      return null;
    }

    internal string GetCacheKey(string spName, ProcedureCacheEntry proc)
    {
      return null;
    }

    private ProcedureCacheEntry AddNew(MySqlConnection connection, string name)
    {
      return null;
    }

    private void TrimHashAndQueue()
    {
    }

    private static ProcedureCacheEntry GetProcData(object connection, object name)
    {
      return null;
    }
  }
}
