using Google.Protobuf;
using MySqlX.Common;
using MySqlX.XDevAPI.Relational;
using System.Text;

namespace MySqlX.Protocol.X
{
  internal class SetDecoder : ValueDecoder
  {
    private Encoding strEncoding = Encoding.UTF8;

    /// <summary>
    /// The members joined by commas: each is a length-prefixed string, and a single byte 1 is the empty set.
    /// </summary>
    private object ParseSet(byte[] value)
    {
      if (value.Length == 1 && value[0] == 1)
        return string.Empty;
      var input = new CodedInputStream(value);
      var values = new System.Collections.Generic.List<string>();
      while (!input.IsAtEnd)
        values.Add(strEncoding.GetString(input.ReadBytes().ToByteArray()));
      return string.Join(",", values);
    }

    public override void SetMetadata()
    {
      Metadata.Type = MySql.Data.MySqlClient.X.XDevAPI.Common.ColumnType.Set;
      ClrValueDecoder = ParseSet;
    }
  }
}
