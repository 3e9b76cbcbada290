/*
 * Holds one integer of up to four bytes, TINYINT through INT as well as YEAR, widened to Int64 so
 * that unsigned INT values fit. Width sets how many bytes the binary protocol uses, so writing,
 * reading and skipping agree on size. ReadValue keeps the holder's type and signedness; it parses
 * text when a length is given and reads Width bytes when length is -1.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>Value holder for the integer columns up to INT, signed or unsigned, read as Int64.</summary>
  internal struct MySqlInt32 : IMySqlValue
  {
    private readonly bool isNull;
    private readonly long mValue;
    private readonly MySqlDbType type;
    private readonly bool isUnsigned;

    public MySqlInt32(MySqlDbType type, bool isUnsigned, bool isNull)
    {
      this.isNull = true;
      this.type = type;
      this.isUnsigned = isUnsigned;
    }

    public MySqlInt32(MySqlDbType type, bool isUnsigned, long val)
    {
      isNull = false;
      this.type = type;
      this.isUnsigned = isUnsigned;
      mValue = val;
    }

    // the width of a binary value: MEDIUMINT is sent in four bytes
    private int Width
    {
      // Byte is 1, Int16 and Year are 2, and every other type, Int24 and Int32 included, is 4.
      get { return type == MySqlDbType.Byte ? 1 : type == MySqlDbType.Int16 || type == MySqlDbType.Year ? 2 : 4; }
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
      get { return typeof(Int64); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return type == MySqlDbType.Byte ? "TINYINT" : type == MySqlDbType.Int16 ? "SMALLINT" : type == MySqlDbType.Year ? "YEAR" : type == MySqlDbType.Int24 ? "MEDIUMINT" : "INT"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      long v = Convert.ToInt64(val);
      if (!binary)
        packet.WriteStringNoNull(v.ToString(CultureInfo.InvariantCulture));
      else
        packet.WriteInteger(v, Width);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlInt32(type, isUnsigned, true);
      if (length != -1)
        return new MySqlInt32(type, isUnsigned, Int64.Parse(packet.ReadString(length), CultureInfo.InvariantCulture));
      // binary: a signed value is sign-extended from its width
      int bits = 64 - 8 * Width;
      long v = (long)packet.ReadULong(Width);
      // The shifts move the value's top bit into bit 63 and back with an arithmetic shift. For
      // Width 1, the byte 0xFF reads as 255, and 255 << 56 >> 56 gives -1; an unsigned column
      // keeps 255.
      return new MySqlInt32(type, isUnsigned, isUnsigned ? v : v << bits >> bits);
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      packet.Position += Width;
    }

    #endregion
  }
}
