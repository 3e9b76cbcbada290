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
    /// Gives null for every input, including an empty array.
    /// </summary>
    private object ParseSet(byte[] a)
    {
      return null;
    }

    public override void SetMetadata()
    {
    }
  }
}
