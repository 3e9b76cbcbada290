/*
 * Represents a table or view in a schema. It creates select, insert, update and delete statements
 * bound to it, and answers metadata questions by running SQL through the session and reading a
 * single COUNT(*) value.
 */
using System;
using System.Diagnostics;

namespace MySqlX.XDevAPI.Relational
{
  public class Table : DatabaseObject
  {
    private bool? _isView = null;
    public bool IsView
    {
      get
      {
        // The internal setter is expected to have set the value. In release builds an unset value
        // falls back to querying information_schema on every read, without caching.
        Debug.Assert(_isView != null);
        return _isView ?? GetIsView();
      }
      internal set { _isView = value; }
    }

    bool GetIsView()
    {
      var sql = "SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?";
      // COUNT(*) comes back as a long. A count of 1 gives true, and 0 gives false.
      return (long)new SqlStatement((Session)Session, sql).Bind(Schema.Name, Name).Execute().Rows[0][0] != 0;
    }

    public TableSelectStatement Select(params string[] columns)
    {
      return new TableSelectStatement(this, columns);
    }

    public TableInsertStatement Insert(params string[] fields)
    {
      return new TableInsertStatement(this, fields);
    }

    public TableUpdateStatement Update()
    {
      return new TableUpdateStatement(this);
    }

    public TableDeleteStatement Delete()
    {
      return new TableDeleteStatement(this);
    }

    public long Count()
    {
      // Identifiers cannot be bound as ? parameters, so the names are quoted and embedded
      // directly.
      return (long)new SqlStatement((Session)Session, $"SELECT COUNT(*) FROM {QuoteIdentifier(this.Schema.Name)}.{QuoteIdentifier(Name)}").Execute().Rows[0][0];
    }

    public override bool ExistsInDatabase()
    {
      var sql = "SELECT COUNT(*) FROM information_schema.TABLES " +
            "WHERE TABLE_SCHEMA = ? AND " +
            "TABLE_NAME = ?";

      var result = new SqlStatement((Session)Session, sql).Bind(Schema.Name, Name).Execute().Rows[0];
      return ((long)result[0]) != 0;
    }

    private static string QuoteIdentifier(string identifier)
    {
      // Backticks are doubled so a name cannot close the quoting. For example, my`tbl becomes
      // `my``tbl`, and null becomes an empty quoted name.
      return "`" + (identifier ?? string.Empty).Replace("`", "``") + "`";
    }
  }
}
