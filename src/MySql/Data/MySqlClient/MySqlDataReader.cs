/*
 * Reads a command's results one result set at a time. NextResult reads result headers from the
 * driver until one has columns, then loads that set's column definitions and reads its first row
 * ahead. A result without columns only adds to the affected-row count and may set the command's
 * LastInsertedId. Read hands out the read-ahead row once, then pulls more rows through FetchRow,
 * and the typed getters read the values array filled for the current row. Close drains every
 * remaining result before it closes the statement.
 */
using System;
using System.Collections;
using System.Data.Common;
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Reads a command's result sets row by row, as the server sends them.
  /// </summary>
  public sealed class MySqlDataReader : DbDataReader
  {
    private readonly MySqlCommand command;
    private readonly Driver driver;
    private readonly Statement statement;
    private MySqlField[] fields;
    private IMySqlValue[] values;
    /// <summary>
    /// moreResults says whether the driver has another result to read; rowPending marks a row
    /// fetched ahead but not yet returned; rowsLeft is cleared once the current set's rows end.
    /// </summary>
    private bool moreResults = true, rowPending, rowsLeft, hasRows, isClosed;
    /// <summary>
    /// Stays -1 until a result without columns is seen, then holds the sum of their affected
    /// counts.
    /// </summary>
    private int affectedRows = -1;

    internal MySqlDataReader(MySqlCommand command, Statement statement)
    {
      this.command = command;
      this.statement = statement;
      driver = command.Connection.driver;
    }

    /// <summary>
    /// 0 when the statement is not a PreparableStatement.
    /// </summary>
    private int StatementId => (statement as PreparableStatement)?.StatementId ?? 0;

    public override bool NextResult()
    {
      // Draining also lets FetchRow refresh moreResults from the driver when the rows end, and the
      // loop below depends on that.
      while (Read()) { }
      fields = null;
      while (moreResults)
      {
        ulong affected = 0;
        long insertedId = 0;
        int columns = Guard(() => driver.ReadResult(ref affected, ref insertedId));
        if (columns > 0)
        {
          fields = driver.GetColumns(columns);
          values = new IMySqlValue[columns];
          // the first row is read ahead, which HasRows tells
          rowsLeft = true;
          hasRows = rowPending = FetchRow();
          return true;
        }
        // Example: two updates affecting 3 and 2 rows take the count from -1 to 3, then to 5.
        affectedRows = (affectedRows < 0 ? 0 : affectedRows) + (int)affected;
        if (insertedId > 0)
          command.LastInsertedId = insertedId;
        moreResults = driver.HasMoreResults;
      }
      return false;
    }

    public override bool Read()
    {
      if (rowPending)
      {
        rowPending = false;
        return true;
      }
      return FetchRow();
    }

    private bool FetchRow()
    {
      if (!rowsLeft)
        return false;
      if (!Guard(() => driver.FetchDataRow(StatementId, fields.Length)))
      {
        rowsLeft = false;
        moreResults = driver.HasMoreResults;
        return false;
      }
      for (int i = 0; i < fields.Length; i++)
        values[i] = driver.ReadColumnValue(i, fields[i], fields[i].GetValueObject());
      return true;
    }

    // an error packet ends the command's results
    private T Guard<T>(Func<T> read)
    {
      try
      {
        return read();
      }
      catch (MySqlException)
      {
        // With both cleared, Read, NextResult and Close stop at once and read nothing more after
        // the error.
        moreResults = rowsLeft = false;
        throw;
      }
    }

    public override void Close()
    {
      if (isClosed)
        return;
      // Ends when NextResult returns false; a server error leaves through the exception instead.
      while (NextResult()) { }
      isClosed = true;
      statement.Close();
    }

    /// <summary>
    /// 0 before the first result set and after the last, since NextResult sets fields to null.
    /// </summary>
    public override int FieldCount => fields?.Length ?? 0;
    public override bool HasRows => hasRows;
    public override bool IsClosed => isClosed;
    public override int RecordsAffected => affectedRows;
    public override int Depth => 0;
    public override object this[int i] => GetValue(i);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override string GetName(int i) => fields[i].ColumnName;

    public override int GetOrdinal(string name)
    {
      // Case-insensitive; if column names repeat, the first match wins.
      int index = Array.FindIndex(fields, f => string.Equals(f.ColumnName, name, StringComparison.OrdinalIgnoreCase));
      return index >= 0 ? index : throw new IndexOutOfRangeException("Could not find specified column in results: " + name);
    }

    public override object GetValue(int i) => values[i].IsNull ? DBNull.Value : values[i].Value;
    public override bool IsDBNull(int i) => values[i].IsNull;
    public override Type GetFieldType(int i) => fields[i].GetValueObject().SystemType;
    public override string GetDataTypeName(int i) => fields[i].GetValueObject().MySqlTypeName;

    public override int GetValues(object[] row)
    {
      // Copies no more than both the array and the row hold, so a 3-slot array over 5 columns gets
      // the first 3 values.
      int count = Math.Min(row.Length, FieldCount);
      for (int i = 0; i < count; i++)
        row[i] = GetValue(i);
      return count;
    }

    public override bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
    public override byte GetByte(int i) => Convert.ToByte(GetValue(i));
    public override char GetChar(int i) => Convert.ToChar(GetValue(i));
    public override DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));
    public override decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
    public override double GetDouble(int i) => Convert.ToDouble(GetValue(i));
    public override float GetFloat(int i) => Convert.ToSingle(GetValue(i));
    /// <summary>
    /// Parses the column's string form, so the column must hold Guid text.
    /// </summary>
    public override Guid GetGuid(int i) => Guid.Parse(GetString(i));
    public override short GetInt16(int i) => Convert.ToInt16(GetValue(i));
    public override int GetInt32(int i) => Convert.ToInt32(GetValue(i));
    public override long GetInt64(int i) => Convert.ToInt64(GetValue(i));
    public override string GetString(int i) => Convert.ToString(GetValue(i));
    public override long GetBytes(int i, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
    public override long GetChars(int i, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);
  }
}
