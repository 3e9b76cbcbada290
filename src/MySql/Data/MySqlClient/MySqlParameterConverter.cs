using System;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;


namespace MySql.Data.MySqlClient
{
  internal class MySqlParameterConverter : TypeConverter
  {
    /// <summary>
    /// Answers true for every destination type, so design-time tools never filter conversions by
    /// type here.
    /// </summary>
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      return true;
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      return null;
    }
  }
}
