/*
 * Describes a Unix domain socket endpoint by its socket name and builds the Unix socket address
 * for that name.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MySql.Data.Common
{
  [Serializable]
  internal class UnixEndPoint : EndPoint
  {
    public string SocketName { get; private set; }

    public UnixEndPoint(string socketName)
    {
      SocketName = socketName;
    }

    public override EndPoint Create(SocketAddress socketAddress)
    {
      return new UnixEndPoint(SocketName);
    }

    public override SocketAddress Serialize()
    {
      byte[] bytes = System.Text.Encoding.Default.GetBytes(SocketName);
      int num = bytes.Length;
      // Two header bytes, then the name, then a trailing zero byte: a 10-byte name gives size 13,
      // filling offsets 2 to 11, with the zero at 12.
      SocketAddress socketAddress = new SocketAddress(AddressFamily.Unix, num + 3);
      for (int index = 0; index < num; ++index)
        socketAddress[2 + index] = bytes[index];
      socketAddress[2 + num] = 0;
      return socketAddress;
    }
  }
}
