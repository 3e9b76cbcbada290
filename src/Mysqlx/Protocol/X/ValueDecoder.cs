using System;
using System.Globalization;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol.X
{
  /// <summary>
  /// Turns a column's values, in the protocol's encoding, into .NET values; SetMetadata sets the column's type
  /// and the decoding function.
  /// </summary>
  internal abstract class ValueDecoder
  {
    public delegate object ValueDecoderFunction(byte[] value);

    public Column Metadata { get; set; }

    // the .NET type asked for; null for the decoder's own
    public Type ReturnType { get; set; }

    public CultureInfo CultureInfo { get; set; } = CultureInfo.InvariantCulture;

    public ValueDecoderFunction ClrValueDecoder { get; protected set; }

    public abstract void SetMetadata();
  }
}
