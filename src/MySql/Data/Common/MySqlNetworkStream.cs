using System.Net.Sockets;

namespace MySql.Data.Common
{
  /// <summary>
  /// The network stream over a connected TCP or Unix socket.
  /// </summary>
  internal class MySqlNetworkStream : NetworkStream
  {
    public MySqlNetworkStream(Socket socket, bool ownsSocket) : base(socket, ownsSocket) { }
  }
}
