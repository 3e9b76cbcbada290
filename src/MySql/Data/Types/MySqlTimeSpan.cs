using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>
  /// Value holder for TIME columns: a signed span of up to 838 hours plus a null flag.
  /// </summary>
  internal struct MySqlTimeSpan : IMySqlValue
  {
    private readonly bool isNull;
    private readonly TimeSpan mValue;

    public MySqlTimeSpan(bool isNull)
    {
      this.isNull = true;
      mValue = TimeSpan.Zero;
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
      long micro = abs.Ticks % TimeSpan.TicksPerSecond / 10;
      if (!binary)
      {
        packet.WriteStringNoNull(string.Format(CultureInfo.InvariantCulture, "'{0}{1}:{2:00}:{3:00}.{4:000000}'",
          v < TimeSpan.Zero ? "-" : "", (long)abs.TotalHours, abs.Minutes, abs.Seconds, micro));
        return;
      }
      // the binary form: its length (12), the sign, days, hours, minutes, seconds, microseconds
      packet.WriteByte(12);
      packet.WriteByte((byte)(v < TimeSpan.Zero ? 1 : 0));
      packet.WriteInteger(abs.Days, 4);
      foreach (int part in new[] { abs.Hours, abs.Minutes, abs.Seconds })
        packet.WriteByte((byte)part);
      packet.WriteInteger(micro, 4);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlTimeSpan(true);
      TimeSpan v;
      bool negative;
      if (length == -1)
      {
        // the binary form holds 0, 8 or 12 bytes (with microseconds)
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
        negative = text.StartsWith("-");
        string[] parts = text.TrimStart('-').Split(':');
        v = new TimeSpan(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), 0)
          + TimeSpan.FromTicks((long)(Decimal.Parse(parts[2], CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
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
