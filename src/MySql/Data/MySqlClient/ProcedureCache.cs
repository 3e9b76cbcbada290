/*
 * Keeps the information_schema description of stored routines, the routine row and its parameter
 * rows, so repeated calls skip the metadata query. GetProcedure looks up by the hash of the
 * caller's key; on a miss AddNew loads the data with GetProcData and stores it under the key
 * GetCacheKey builds from the schema and name the server returned. A queue keeps insertion order,
 * and the oldest entries are evicted first once maxSize is reached. Both collections are touched
 * only under a lock on the dictionary.
 */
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
    /// <summary>
    /// Keyed by the hash code of the key string rather than the string itself.
    /// </summary>
    private readonly Dictionary<int, ProcedureCacheEntry> cache;
    private readonly Queue<int> queue;
    private readonly int maxSize;

    public ProcedureCache(int size)
    {
      cache = new Dictionary<int, ProcedureCacheEntry>(size * 2);
      queue = new Queue<int>(size);
      maxSize = size;
    }

    public ProcedureCacheEntry GetProcedure(MySqlConnection conn, string spName, string cacheKey)
    {
      ProcedureCacheEntry proc;
      lock (cache)
        cache.TryGetValue(cacheKey.GetHashCode(), out proc);
      // Only the lookup is locked; a miss loads outside the lock, so two threads can both query
      // the server and the later store replaces the earlier one.
      return proc ?? AddNew(conn, spName);
    }

    // database.name: as a lookup names it, or as the entry was found
    internal string GetCacheKey(string spName, ProcedureCacheEntry proc)
    {
      if (proc != null)
        spName = proc.procedure.Rows[0]["ROUTINE_SCHEMA"] + "." + proc.procedure.Rows[0]["ROUTINE_NAME"];
      return spName.Replace("`", "").ToLowerInvariant();
    }

    private ProcedureCacheEntry AddNew(MySqlConnection connection, string name)
    {
      ProcedureCacheEntry procData = GetProcData(connection, name);
      // A size of zero or less turns storing off, so every call then queries the server.
      if (maxSize > 0)
      {
        int hash = GetCacheKey(name, procData).GetHashCode();
        lock (cache)
        {
          // A key already present keeps its queue slot and only has its entry replaced, so the
          // queue holds each hash once.
          if (!cache.ContainsKey(hash))
          {
            TrimHashAndQueue();
            queue.Enqueue(hash);
          }
          cache[hash] = procData;
        }
      }
      return procData;
    }

    // drops the oldest entries until there is room for one more
    private void TrimHashAndQueue()
    {
      // With maxSize 3 and three hashes queued, one is dequeued and removed from the dictionary
      // before the new hash is added.
      while (queue.Count >= maxSize)
        cache.Remove(queue.Dequeue());
    }

    // the routine and its parameters, from information_schema
    private static ProcedureCacheEntry GetProcData(object connection, object name)
    {
      var conn = (MySqlConnection)connection;
      // A name with no dot gives a single part, so the schema falls back to the connection's
      // current database.
      string[] parts = ((string)name).Replace("`", "").Split('.');
      var command = new MySqlCommand(
        "SELECT ROUTINE_SCHEMA, ROUTINE_NAME, ROUTINE_TYPE FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_NAME = @name;" +
        "SELECT PARAMETER_MODE, PARAMETER_NAME FROM information_schema.PARAMETERS" +
        " WHERE SPECIFIC_SCHEMA = @schema AND SPECIFIC_NAME = @name AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", conn);
      command.Parameters.Add(new MySqlParameter("@schema", parts.Length > 1 ? parts[0] : conn.Database));
      command.Parameters.Add(new MySqlParameter("@name", parts[parts.Length - 1]));
      var entry = new ProcedureCacheEntry { procedure = new MySqlSchemaCollection(), parameters = new MySqlSchemaCollection() };
      using (MySqlDataReader reader = command.ExecuteReader())
      {
        // The two SELECTs return two result sets: the first fills procedure and the second
        // parameters, each row copied column by column.
        foreach (MySqlSchemaCollection collection in new[] { entry.procedure, entry.parameters })
        {
          while (reader.Read())
          {
            var row = new MySqlSchemaRow();
            for (int i = 0; i < reader.FieldCount; i++)
              row[reader.GetName(i)] = reader.GetValue(i);
            collection.Rows.Add(row);
          }
          reader.NextResult();
        }
      }
      // An empty routine result means no such routine in that schema, and it is thrown as an
      // exception rather than stored.
      if (entry.procedure.Rows.Count == 0)
        throw new MySqlException(string.Format(Resources.ProcAndFuncNotFound, name, conn.Database));
      return entry;
    }
  }
}
