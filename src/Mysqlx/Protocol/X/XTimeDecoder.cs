using Google.Protobuf;
using MySqlX.Common;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol.X
{
  internal class XTimeDecoder : ValueDecoder
  {
    /// <summary>
    /// Gives null for every byte array, empty or not.
    /// </summary>
    public object ValueDecoder(byte[] bytes)
    {
      return null;
    }

    public override void SetMetadata()
    {
    }
  }
}
