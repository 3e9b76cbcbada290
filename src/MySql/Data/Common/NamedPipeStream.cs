using System.IO;
using System.IO.Pipes;

namespace MySql.Data.Common
{
  /// <summary>
  /// Opens the server's named pipe; on Linux and macOS the pipe is the Unix socket /tmp/CoreFxPipe_&lt;name&gt;.
  /// </summary>
  internal static class NamedPipeStream
  {
    public static Stream Create(string pipeName, string hostname, uint timeout)
    {
      string server = string.IsNullOrEmpty(hostname) || hostname == "localhost" ? "." : hostname;
      var pipe = new NamedPipeClientStream(server, pipeName, PipeDirection.InOut);
      pipe.Connect((int)timeout * 1000);
      return pipe;
    }
  }
}
