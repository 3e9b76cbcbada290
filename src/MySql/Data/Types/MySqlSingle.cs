/*
 * Wraps a FLOAT value as a nullable single-precision number and converts it to and from MySQL
 * packets. Binary mode uses 4 raw bytes, and text mode uses round-trip ("R") invariant text.
 * Reading returns a fresh struct, and SetDSInfo maps FLOAT schema rows to System.Single.
 */
using System;
using System.Data;
using System.Text;
using System.Globalization;
using MySql.Data.Common;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types 
{
  internal struct MySqlSingle : IMySqlValue
  {
    private readonly bool isNull;
    private readonly float mValue;

    /// <summary>
    /// The argument is ignored, so the result is always null with value 0.
    /// </summary>
    public MySqlSingle(bool isNull) 
    {
      this.isNull = true;
      this.mValue = 0;
    }

    public MySqlSingle(float val) 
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
      get { return MySqlDbType.Float; }
    }

    object IMySqlValue.Value 
    {
      get { return mValue; }
    }

    public float Value 
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType 
    {
      get { return typeof(Single); }
    }

    string IMySqlValue.MySqlTypeName 
    {
      get { return "FLOAT"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length) 
    {
      float v = val is float ? (float)val : Convert.ToSingle(val);
      // BitConverter gives the bytes in the host's byte order; they are only used in binary mode.
      byte[] bytes = BitConverter.GetBytes(v);
      if (binary) 
      {
        packet.Write(bytes);
        return;
      }

      // "R" keeps enough digits for parsing to give back the same float, so 0.1f is sent as 0.1
      // rather than a longer decimal.
      packet.WriteStringNoNull(v.ToString("R", CultureInfo.InvariantCulture));
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal) 
    {
      if (nullVal) return new MySqlSingle(true);

      // -1 signals the binary protocol: exactly 4 bytes are read as a float. Any other length is
      // the size of a text number, which is parsed with the invariant culture.
      if (length == -1) 
      {
        byte[] buffer = new byte[4];
        packet.Read(buffer, 0, 4);
        return new MySqlSingle(BitConverter.ToSingle(buffer, 0));
      }

      return new MySqlSingle(Single.Parse(packet.ReadString(length), CultureInfo.InvariantCulture));
    }

    void IMySqlValue.SkipValue(MySqlPacket packet) 
    {
      // Binary FLOAT values are always 4 bytes wide.
      packet.Position += 4;
    }

    /// <summary>
    /// Only FLOAT rows, signed or unsigned, are rewritten; both read as Single.
    /// </summary>
    internal static void SetDSInfo(MySqlSchemaCollection sc) 
    {
      foreach (MySqlSchemaRow row in sc.Rows) 
      {
        string typeName = StringUtility.ToUpperInvariant((string)row["data_type"]);
        // The prefix match is ordinal on the upper-cased name, so "float" and "FLOAT(7,4)" both
        // match.
        if (!typeName.StartsWith("FLOAT", StringComparison.Ordinal))
          continue;
        row["data_type"] = typeof(Single);
      }
    }

    #endregion
  }
}
