/*
 * Decodes binary float and double column values. The constructor flag chooses single or double
 * precision. SetMetadata records the matching column type and installs ParseFloat or ParseDouble
 * as ClrValueDecoder, which is assigned only there in this class. Each parser reads the raw bytes
 * with BitConverter and converts the result to ReturnType, or keeps the native type when
 * ReturnType is null.
 */
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using System;

namespace MySqlX.Protocol.X
{
  internal class FloatDecoder : ValueDecoder
  {
    bool isFloat = false;
    public FloatDecoder(bool isFloat)
    {
      this.isFloat = isFloat;
    }

    public override void SetMetadata()
    {
      this.Metadata.Type = isFloat ? ColumnType.Float : ColumnType.Double;
      ClrValueDecoder = isFloat ? ParseFloat : ParseDouble;
    }

    /// <summary>
    /// Reads the first four bytes in machine byte order, and shorter input throws. The int cast
    /// truncates toward zero, so 2.7 gives 2.
    /// </summary>
    private object ParseFloat(byte[] value)
    {
      Type returnFormatType = ReturnType ?? typeof(float);
      if (returnFormatType == typeof(int))
        return (int)BitConverter.ToSingle(value, 0);
      else if (returnFormatType == typeof(float))
        return BitConverter.ToSingle(value, 0);
      else if (returnFormatType == typeof(double))
        return (double)BitConverter.ToSingle(value, 0);
      else if (returnFormatType == typeof(string))
        return BitConverter.ToSingle(value, 0).ToString(CultureInfo);
      else if (returnFormatType == typeof(decimal))
        return (decimal)BitConverter.ToSingle(value, 0);
      else
        throw new NotSupportedException(Resources.DataTypeConvertionNotSupported);
    }

    /// <summary>
    /// Reads the first eight bytes. Converting to float may round, and values beyond float range
    /// become infinity.
    /// </summary>
    private object ParseDouble(byte[] value)
    {
      Type returnFormatType = ReturnType ?? typeof(double);
      if (returnFormatType == typeof(int))
        return (int)BitConverter.ToDouble(value, 0);
      else if (returnFormatType == typeof(float))
        return (float)BitConverter.ToDouble(value, 0);
      else if (returnFormatType == typeof(double))
        return BitConverter.ToDouble(value, 0);
      else if (returnFormatType == typeof(string))
        return BitConverter.ToDouble(value, 0).ToString(CultureInfo);
      else if (returnFormatType == typeof(decimal))
        return (decimal)BitConverter.ToDouble(value, 0);
      else
        throw new NotSupportedException(Resources.DataTypeConvertionNotSupported);
    }
  }
}
