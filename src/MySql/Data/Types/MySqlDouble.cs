/*
 * Holds one DOUBLE value. In the binary protocol it travels as its raw 8-byte IEEE 754 bit
 * pattern, and in text commands as a round-trip decimal string. ReadValue takes the binary form
 * when length is -1.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>Value holder for DOUBLE columns.</summary>
  internal struct MySqlDouble : IMySqlValue
  {
    private readonly bool isNull;
    private readonly double mValue;

    public MySqlDouble(bool isNull)
    {
      this.isNull = true;
    }

    public MySqlDouble(double val)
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
      get { return MySqlDbType.Double; }
    }

    object IMySqlValue.Value
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType
    {
      get { return typeof(Double); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return "DOUBLE"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      double v = Convert.ToDouble(val, CultureInfo.InvariantCulture);
      if (binary)
        packet.WriteInteger(BitConverter.DoubleToInt64Bits(v), 8);
      else
        packet.WriteStringNoNull(v.ToString("R", CultureInfo.InvariantCulture));
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlDouble(true);
      if (length == -1)
        return new MySqlDouble(BitConverter.Int64BitsToDouble((long)packet.ReadULong(8)));
      return new MySqlDouble(Double.Parse(packet.ReadString(length), CultureInfo.InvariantCulture));
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      // Binary doubles have no prefix, so skipping is always 8 bytes.
      packet.Position += 8;
    }

    #endregion
  }
}
