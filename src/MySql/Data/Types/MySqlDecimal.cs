/*
 * Holds one DECIMAL value as a .NET decimal and moves it as invariant-culture text in both
 * protocols. The two differ only in framing: the binary form is length-prefixed, and the text form
 * is written bare into the command.
 */
using System;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  /// <summary>Value holder for DECIMAL columns, which both protocols send as text.</summary>
  internal struct MySqlDecimal : IMySqlValue
  {
    private readonly bool isNull;
    private readonly decimal mValue;

    public MySqlDecimal(bool isNull)
    {
      this.isNull = true;
    }

    public MySqlDecimal(decimal val)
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
      get { return MySqlDbType.Decimal; }
    }

    object IMySqlValue.Value
    {
      get { return mValue; }
    }

    Type IMySqlValue.SystemType
    {
      get { return typeof(Decimal); }
    }

    string IMySqlValue.MySqlTypeName
    {
      get { return "DECIMAL"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length)
    {
      // The invariant culture makes the decimal separator '.', whatever the thread's culture.
      string s = Convert.ToDecimal(val, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
      if (binary)
        packet.WriteLenString(s);
      else
        packet.WriteStringNoNull(s);
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal)
    {
      if (nullVal) return new MySqlDecimal(true);
      // A length of -1 means the value carries its own length prefix; otherwise length says how
      // many bytes of text to read.
      string text = length == -1 ? packet.ReadLenString() : packet.ReadString(length);
      return new MySqlDecimal(Decimal.Parse(text, CultureInfo.InvariantCulture));
    }

    void IMySqlValue.SkipValue(MySqlPacket packet)
    {
      // Skipping reads the length prefix, then moves past that many bytes.
      int len = (int)packet.ReadFieldLength();
      packet.Position += len;
    }

    #endregion
  }
}
