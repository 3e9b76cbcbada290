/*
 * Wraps a BIGINT value as a nullable 64-bit integer and moves it between .NET and MySQL packets.
 * The binary flag chooses 8 raw bytes or invariant-culture text. Reading returns a new struct, and
 * SetDSInfo rewrites schema rows for BIGINT.
 */
using System;
using System.Globalization;
using MySql.Data.Common;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  internal struct MySqlInt64 : IMySqlValue
  {
    private readonly bool isNull;
    private readonly long mValue;

    /// <summary>
    /// The argument is not read, so this constructor always gives a null value with a zero payload.
    /// </summary>
    public MySqlInt64(bool isNull)
    {
      this.isNull = true;
      mValue = 0;
    }

    public MySqlInt64(Int64 val)
    {
      isNull = false;
      mValue = val;
    }

    #region Properties

    public bool IsNull
    {
      get { return isNull; }
    }

    MySqlDbType IMySqlValue.MySqlDbType
    {
      get { return MySqlDbType.Int64; }
    }

    object IMySqlValue.Value
    {
      get { return mValue; }
    }

    public Int64 Value
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType
    {
      get { return typeof(Int64); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return "BIGINT"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      // Other types go through Convert.ToInt64, so a string "42" or a double 3.7 (which becomes 4)
      // are accepted.
      long v = val is Int64 ? (Int64)val : Convert.ToInt64(val);
      if (!binary)
        packet.WriteStringNoNull(v.ToString(CultureInfo.InvariantCulture));
      else
        packet.WriteInteger(v, 8);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlInt64(true);
      // -1 marks the binary protocol's fixed 8-byte integer; the unsigned read is reinterpreted,
      // so all-ones bits give -1.
      if (length == -1)
      {
        return new MySqlInt64(unchecked((Int64)packet.ReadULong(8)));
      }
      return new MySqlInt64(Int64.Parse(packet.ReadString(length), CultureInfo.InvariantCulture));
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      // Binary BIGINT values always take 8 bytes, so no length prefix is read.
      packet.Position += 8;
    }

    internal static void SetDSInfo(MySqlSchemaCollection sc)
    {
      foreach (MySqlSchemaRow row in sc.Rows)
      {
        if (StringUtility.ToUpperInvariant((string)row["INTERVAL_TYPE"]) != "BIGINT")
          continue;

        // Unsigned columns get UInt64 with a minimum of 0 instead of the signed range.
        if (((string)row["COLUMN_TYPE"]).IndexOf("unsigned") != -1)
        {
          row["INTERVAL_TYPE"] = typeof(UInt64);
          row["INTERVAL_MIN_VALUE"] = UInt64.MinValue;
          continue;
        }

        row["INTERVAL_TYPE"] = typeof(Int64);
        row["INTERVAL_MIN_VALUE"] = Int64.MinValue;
      }
    }

    #endregion
  }
}
