/*
 * Wraps a textual value together with the MySqlDbType it was built with, so one struct serves
 * several string-like types. Writing can truncate the value first. It then sends a length-prefixed
 * string in binary mode or a quoted, escaped literal in text mode. Reading returns a new instance
 * with the same type, and SetDSInfo maps text and binary type names in schema rows to .NET types.
 */
using System;
using System.Resources;
using MySql.Data.Common;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types 
{
  internal struct MySqlString : IMySqlValue
  {
    private readonly bool _isNull;
    private readonly string _value;
    private readonly MySqlDbType type;

    /// <summary>
    /// The isNull argument is ignored, so the value is always null.
    /// </summary>
    public MySqlString( MySqlDbType type, bool isNull) 
    {
      _isNull = true;
      this.type = type;
      _value = null;
    }

    public MySqlString(MySqlDbType type, String val) 
    {
      _isNull = false;
      this.type = type;
      _value = val;
    }

    #region Properties

    public bool IsNull
    {
      get { return _isNull; }
    }

    MySqlDbType IMySqlValue.MySqlDbType 
    {
      get { return type; }
    }

    object IMySqlValue.Value 
    {
      get { return _value; }
    }

    public string Value 
    {
      get { return _value; }
    }

    Type IMySqlValue.SystemType 
    {
      get { return typeof(String); }
    }

    string IMySqlValue.MySqlTypeName 
    {
      get { return "STRING"; }
    }

    #endregion

    #region IMySqlValue Methods

    void IMySqlValue.WriteValue(MySqlPacket packet, bool binary, object val, int length) 
    {
      string s = val.ToString();
      // A positive length caps the characters sent: "hello" with length 3 becomes "hel", and with
      // length 10 it stays whole. Zero or a negative length leaves the value as is.
      if (length > 0)
      {
        length = Math.Min(length, s.Length);
        s = s.Substring(0, length);
      }

      // Text mode sends the value inline, so it is escaped by MySqlHelper and wrapped in single
      // quotes.
      if (binary)
        packet.WriteLenString(s);
      else
        packet.WriteStringNoNull("'" + MySqlHelper.EscapeString(s) + "'");
    }

    IMySqlValue IMySqlValue.ReadValue(MySqlPacket packet, Int64 length, bool nullVal) 
    {
      if (nullVal) return new MySqlString(type, true);
      // -1 means the string carries its own length prefix; otherwise the given length is read.
      if (length == -1) 
        return new MySqlString(type, packet.ReadLenString());
      return new MySqlString(type, packet.ReadString(length));
    }

    void IMySqlValue.SkipValue(MySqlPacket packet) 
    {
      // Strings have no fixed width, so the length prefix is read first and then that many bytes
      // are skipped.
      int len = (int)packet.ReadFieldLength();
      packet.Position += len;
    }

    internal static void SetDSInfo(MySqlSchemaCollection sc) 
    {
      foreach (MySqlSchemaRow row in sc.Rows) 
      {
        string typename =
          StringUtility.ToUpperInvariant((string)row["DATATYPE"]);

        if (typename == "TEXT" ||
            typename == "TINYTEXT" ||
            typename == "MEDIUMTEXT" ||
            typename == "LONGTEXT" ||
            typename == "VARCHAR" || 
            typename == "SET" || 
            typename == "ENUM" ||
            typename == "CHAR") 
        {
          row["DATATYPE"] = typeof(string);
        }

        // This check is separate from the text list. BLOB, LONGBLOB and any name containing
        // BINARY, such as VARBINARY, map to byte[].
        if (typename == "BLOB" ||
            typename == "LONGBLOB" ||
            typename.IndexOf("BINARY") != -1) 
        {
          row["DATATYPE"] = typeof(Byte).MakeArrayType();
        }
      }
    }

    #endregion
  }
}
