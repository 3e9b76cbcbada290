/*
 * A parameter holding a name, a value and DbParameter's settings. Its MySQL type is either set
 * explicitly or inferred from the value's runtime type on each read. DbType maps to and from that
 * MySQL type through a fixed table. Serialize writes the value into a packet through the value
 * object that GetIMySqlValue gives for the type, or writes NULL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
  [TypeConverter(typeof(MySqlParameterConverter))]
  public sealed class MySqlParameter : DbParameter
  {
    /// <summary>
    /// Null means the type is inferred from Value; ResetDbType returns to that state.
    /// </summary>
    private MySqlDbType? mySqlDbType;

    public MySqlParameter() { }

    public MySqlParameter(string parameterName, object value)
    {
      ParameterName = parameterName;
      Value = value;
    }

    public MySqlParameter(string parameterName, MySqlDbType dbType, int size, ParameterDirection direction, bool isNullable,
      string sourceColumn, DataRowVersion sourceVersion, object value) : this(parameterName, value)
    {
      MySqlDbType = dbType;
      Size = size;
      Direction = direction;
      IsNullable = isNullable;
      SourceColumn = sourceColumn;
      SourceVersion = sourceVersion;
    }

    public override string ParameterName { get; set; }
    public override object Value { get; set; }
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override int Size { get; set; }
    public override string SourceColumn { get; set; }
    public override bool SourceColumnNullMapping { get; set; }
    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Default;

    // taken from the value unless set
    public MySqlDbType MySqlDbType
    {
      get
      {
        if (mySqlDbType != null)
          return mySqlDbType.Value;
        // A null Value gives TypeCode.Empty and so VarString; TimeSpan has TypeCode.Object, which
        // is why the default branch checks for it.
        switch (Type.GetTypeCode(Value?.GetType()))
        {
          case TypeCode.Boolean: case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
          case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
            // Bool and these integer codes are all sent as Int64.
            return MySqlDbType.Int64;
          case TypeCode.Single:
            return MySqlDbType.Float;
          case TypeCode.Double:
            return MySqlDbType.Double;
          case TypeCode.Decimal:
            return MySqlDbType.Decimal;
          case TypeCode.DateTime:
            return MySqlDbType.DateTime;
          default:
            return Value is TimeSpan ? MySqlDbType.Time : MySqlDbType.VarString;
        }
      }
      set { mySqlDbType = value; }
    }

    private static readonly Dictionary<MySqlDbType, DbType> dbTypes = new()
    {
      [MySqlDbType.Int64] = DbType.Int64, [MySqlDbType.Float] = DbType.Single, [MySqlDbType.Double] = DbType.Double,
      [MySqlDbType.Decimal] = DbType.Decimal, [MySqlDbType.DateTime] = DbType.DateTime, [MySqlDbType.Time] = DbType.Time
    };

    public override DbType DbType
    {
      // Types outside the table read as String, for example an explicit VarString or Int32.
      get { return dbTypes.TryGetValue(MySqlDbType, out DbType type) ? type : DbType.String; }
      // Reverse lookup: a DbType missing from the table, such as Int32, sets VarString. Setting
      // either type property fixes the type until ResetDbType.
      set { MySqlDbType = dbTypes.FirstOrDefault(t => t.Value == value, new(MySqlDbType.VarString, value)).Key; }
    }

    public override void ResetDbType() => mySqlDbType = null;

    /// <summary>
    /// No unsigned flag is passed, so it defaults to false.
    /// </summary>
    internal IMySqlValue ValueObject => MySqlField.GetIMySqlValue(MySqlDbType);

    internal void Serialize(MySqlPacket packet, bool binary)
    {
      // Writes the bare text NULL, with no length prefix, for both null and DBNull.
      if (Value == null || Value == DBNull.Value)
        packet.WriteStringNoNull("NULL");
      else
        ValueObject.WriteValue(packet, binary, Value, Size);
    }
  }
}
