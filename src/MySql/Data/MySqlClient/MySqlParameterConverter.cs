/*
 * Lets design-time serialization turn a MySqlParameter into an InstanceDescriptor, so generated
 * code can rebuild the parameter through its eight-argument constructor; conversions to any other
 * type go to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Reflection;
using System.Data.Common;
using System.Globalization;


namespace MySql.Data.MySqlClient
{
  internal class MySqlParameterConverter : TypeConverter
  {
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      // Reports true for every destination type, but ConvertTo handles only InstanceDescriptor
      // itself and leaves every other type to the base class, which may still refuse it.
      return true;
    }

    // an InstanceDescriptor of the constructor that takes all of the parameter's values
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      if (destinationType != typeof(InstanceDescriptor))
        return base.ConvertTo(context, culture, value, destinationType);
      var p = (MySqlParameter)value;
      ConstructorInfo ctor = typeof(MySqlParameter).GetConstructor(new[] { typeof(string), typeof(MySqlDbType), typeof(int),
        typeof(ParameterDirection), typeof(bool), typeof(string), typeof(DataRowVersion), typeof(object) });
      // The argument order must match the constructor signature above entry for entry; changing
      // either list alone would pass values to the wrong constructor parameters.
      return new InstanceDescriptor(ctor, new object[] { p.ParameterName, p.MySqlDbType, p.Size, p.Direction, p.IsNullable,
        p.SourceColumn, p.SourceVersion, p.Value });
    }
  }
}
