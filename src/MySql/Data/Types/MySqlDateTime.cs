/*
 * Holds one date or date-time value, tagged with the column type it came from, and converts it to
 * and from the wire. Writing produces quoted text for text commands or an 11-byte run for the
 * binary protocol. ReadValue returns a new holder of the same type; it uses the binary layout when
 * length is -1 and parses text otherwise.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>Value holder for DATE, DATETIME and TIMESTAMP columns.</summary>
  internal struct MySqlDateTime : IMySqlValue
  {
    private readonly bool isNull;
    private readonly DateTime mValue;
    private readonly MySqlDbType type;

    public MySqlDateTime(MySqlDbType type, bool isNull)
    {
      this.isNull = true;
      this.type = type;
    }

    public MySqlDateTime(MySqlDbType type, DateTime val)
    {
      isNull = false;
      this.type = type;
      mValue = val;
    }

    #region Properties

    public bool IsNull
    {
      get { return isNull; }
    }

    MySqlDbType IMySqlValue.MySqlDbType
    {
      get { return type; }
    }

    object IMySqlValue.Value
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType
    {
      get { return typeof(DateTime); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return type.ToString().ToUpperInvariant(); }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      DateTime v = Convert.ToDateTime(val, CultureInfo.InvariantCulture);
      if (!binary)
      {
        // The invariant culture keeps the separators and digits fixed, whatever the thread's
        // culture.
        packet.WriteStringNoNull("'" + v.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'");
        return;
      }
      // length 11: year, month, day, hour, minute, second, microseconds
      packet.WriteByte(11);
      packet.WriteInteger(v.Year, 2);
      foreach (int part in new[] { v.Month, v.Day, v.Hour, v.Minute, v.Second })
        packet.WriteByte((byte)part);
      // Ticks are 100 ns, so the ticks past the second divided by 10 give microseconds: half a
      // second, 5,000,000 ticks, writes 500,000.
      packet.WriteInteger(v.Ticks % TimeSpan.TicksPerSecond / 10, 4);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlDateTime(type, true);
      if (length != -1)
        return new MySqlDateTime(type, DateTime.Parse(packet.ReadString(length), CultureInfo.InvariantCulture));
      // length 0, 4 (a date), 7 (and a time) or 11 (and microseconds)
      int size = packet.ReadByte();
      if (size == 0)
        return new MySqlDateTime(type, DateTime.MinValue);
      var v = new DateTime(packet.ReadInteger(2), packet.ReadByte(), packet.ReadByte());
      if (size > 4)
        v = v.Add(new TimeSpan(packet.ReadByte(), packet.ReadByte(), packet.ReadByte()));
      if (size > 7)
        v = v.AddTicks(packet.ReadInteger(4) * 10L);
      return new MySqlDateTime(type, v);
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      // The first byte counts the bytes after it, so skipping adds that count to the position,
      // which is already past the count byte.
      packet.Position += packet.ReadByte();
    }

    #endregion
  }
}
