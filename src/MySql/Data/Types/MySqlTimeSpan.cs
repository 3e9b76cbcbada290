/*
 * Holds one TIME value as a TimeSpan, which may be negative and longer than a day. Both writers
 * split the value into a sign and its absolute parts. The readers rebuild the absolute value first
 * and negate it last, using the binary layout when length is -1.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>Value holder for TIME columns, signed and past 24 hours.</summary>
  internal struct MySqlTimeSpan : IMySqlValue
  {
    private readonly bool isNull;
    private readonly TimeSpan mValue;

    public MySqlTimeSpan(bool isNull)
    {
      this.isNull = true;
    }

    public MySqlTimeSpan(TimeSpan val)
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
      get { return MySqlDbType.Time; }
    }

    object IMySqlValue.Value
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType
    {
      get { return typeof(TimeSpan); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return "TIME"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      TimeSpan v = (TimeSpan)val;
      TimeSpan abs = v.Duration();
      if (!binary)
      {
        // Hours are written as total hours, past 24 if needed: minus 26 hours 5 minutes becomes
        // '-26:05:00.000000'.
        packet.WriteStringNoNull((v < TimeSpan.Zero ? "'-" : "'") + (long)abs.TotalHours + abs.ToString("\\:mm\\:ss\\.ffffff\\'", CultureInfo.InvariantCulture));
        return;
      }
      // length 12: sign, days, hours, minutes, seconds, microseconds
      packet.WriteByte(12);
      packet.WriteByte((byte)(v < TimeSpan.Zero ? 1 : 0));
      // Whole days go in four bytes and Hours holds only the rest, so 26 hours writes 1 day and 2
      // hours.
      packet.WriteInteger(abs.Days, 4);
      foreach (int part in new[] { abs.Hours, abs.Minutes, abs.Seconds })
        packet.WriteByte((byte)part);
      packet.WriteInteger(abs.Ticks % TimeSpan.TicksPerSecond / 10, 4);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlTimeSpan(true);
      TimeSpan v;
      bool negative;
      if (length == -1)
      {
        // length 0, 8 or 12 (with microseconds)
        int size = packet.ReadByte();
        if (size == 0)
          return new MySqlTimeSpan(TimeSpan.Zero);
        negative = packet.ReadByte() == 1;
        v = new TimeSpan(packet.ReadInteger(4), packet.ReadByte(), packet.ReadByte(), packet.ReadByte());
        if (size > 8)
          v = v.Add(TimeSpan.FromTicks(packet.ReadInteger(4) * 10L));
      }
      else
      {
        // [-]hhh:mm:ss[.ffffff]
        string text = packet.ReadString(length);
        // The sign is taken from the first character, because int.Parse turns "-00" into 0 and
        // would lose the sign for values under an hour.
        negative = text[0] == '-';
        int colon = text.IndexOf(':');
        // The hours before the first colon are parsed apart, and the rest, prefixed with "0", is
        // parsed as a clock time: "-838:59:59" gives 838 hours plus 0:59:59, negated below.
        v = TimeSpan.FromHours(Math.Abs(int.Parse(text.Substring(0, colon), CultureInfo.InvariantCulture))) + TimeSpan.Parse("0" + text.Substring(colon), CultureInfo.InvariantCulture);
      }
      return new MySqlTimeSpan(negative ? v.Negate() : v);
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      packet.Position += packet.ReadByte();
    }

    #endregion
  }
}
