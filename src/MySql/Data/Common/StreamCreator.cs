/*
 * Opens the raw transport stream for a MySQL connection. The settings-based GetStream picks the
 * transport: a pipe name or server containing "/tmp/" selects a Unix domain socket, and otherwise
 * the connection protocol selects a named pipe, shared memory or TCP. A TCP connect tries each
 * comma-separated host in turn on a worker thread that the caller joins. Both TCP and Unix sockets
 * get keepalive through SetKeepAlive. The loose-argument GetStream builds a settings object and
 * delegates to the same selection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using System.Threading;

namespace MySql.Data.Common
{
  internal class StreamCreator
  {
    private readonly string hosts;
    private DBVersion driverVersion;
    private uint port;
    private string pipeOrSocketName;
    private uint keepalive;

    /// <summary>
    /// Initializes a new instance of the <see cref="StreamCreator"/> class.
    /// </summary>
    /// <param name="hosts">The host list.</param>
    /// <param name="port">The port to use for TCP connections.</param>
    /// <param name="pipeName">Name of the pipe.</param>
    /// <param name="driverVersion">The driver version.</param>
    /// <param name="keepalive">The keepalive value for TCP connections.</param>
    public StreamCreator(string hosts, uint port, string pipeName, uint keepalive, DBVersion driverVersion)
    {
      this.hosts = hosts;
      this.port = port;
      pipeOrSocketName = pipeName;
      this.driverVersion = driverVersion;
      this.keepalive = keepalive;
    }

    /// <summary>
    /// Blocks until a stream is ready or every attempt has failed. The Unix socket case opens on
    /// the calling thread, and any other case opens on a new thread that is joined at once.
    /// </summary>
    public static Stream GetStream(string server, uint port, string pipename, uint keepalive, DBVersion v, uint timeout)
    {
      Stream stream = null;
      // The match is case-insensitive, so "/TMP/" also selects a Unix socket.
      if (pipename != null && pipename.ToLower().Contains("/tmp/"))
        stream = GetUnixSocketStream(new MySqlConnectionStringBuilder()
        {
          Server = server,
          PipeName = pipename,
          ConnectionTimeout = timeout,
          Keepalive = keepalive
        });
      else
      {
        // The lambda assigns the captured local, which is read after Join returns.
        Thread newThread = new Thread(() =>
        {
          stream = GetStream(new MySqlConnectionStringBuilder()
          {
            Server = server,
            Port = port,
            PipeName = pipename,
            ConnectionTimeout = timeout,
            Keepalive = keepalive
          });
        });
        newThread.Start();
        newThread.Join();
      }
      return stream;
    }

    public static Stream GetStream(MySqlConnectionStringBuilder settings)
    {
      Stream stream = null;
      // Checks run in order, so a "/tmp/" path overrides whatever ConnectionProtocol says, and a
      // null PipeName counts as no match.
      if ((settings.PipeName?.ToLower().Contains("/tmp/") ?? false) || settings.Server.ToLower().Contains("/tmp/"))
        stream = GetUnixSocketStream(settings);
      else if (settings.ConnectionProtocol == MySqlConnectionProtocol.NamedPipe)
        stream = GetNamedPipeStream(settings);
      else if (settings.ConnectionProtocol == MySqlConnectionProtocol.SharedMemory)
        stream = GetSharedMemoryStream(settings);
      else
        stream = GetTcpStream(settings);
      return stream;
    }

    private static Stream GetTcpStream(MySqlConnectionStringBuilder settings)
    {
      Stream stream = null;
      Thread newThread = new Thread(() =>
      {
        // Example: Server "a:3307,b" with Port 3306 tries a on 3307, then b on 3306, and the first
        // host that connects ends the loop.
        string[] servers = settings.Server.Split(',');

        foreach (string server in servers)
        {
          try
          {
            string[] endpoint = server.Split(':');
            uint port = endpoint.Length > 1 ? Convert.ToUInt32(endpoint[1]) : settings.Port;

            TcpClient client = new TcpClient();
            IAsyncResult result = client.BeginConnect(endpoint[0], (int)port, null, null);
            // Waits ConnectionTimeout seconds for each host separately; for example, 15 gives a
            // 15000 ms wait.
            bool success = result.AsyncWaitHandle.WaitOne((int)settings.ConnectionTimeout * 1000, false);
            if (!success)
              throw new Exception("Failed to connect to " + server);
            try
            {
              // EndConnect surfaces the connect error, which the outer catch traces before the
              // loop moves to the next host.
              client.EndConnect(result);
            }
            catch (ObjectDisposedException)
            {
              throw new Exception("Failed to connect to " + server + ". The connection attempt timed out.");
            }

            SetKeepAlive(client.Client, settings.Keepalive);
            stream = new MySqlNetworkStream(client.Client, true);
            break;
          }
          catch (Exception ex)
          {
            // Failures are only traced, so if every host fails the method returns null rather than
            // throwing.
            System.Diagnostics.Trace.WriteLine(ex.ToString());
          }
        }
      });
      newThread.Start();
      newThread.Join();
      return stream;
    }

    internal static Stream GetUnixSocketStream(MySqlConnectionStringBuilder settings)
    {
      string server = null;
      // PipeName is preferred over Server, and text from the first colon on is dropped, so
      // "/tmp/mysql.sock:3306" becomes "/tmp/mysql.sock".
      if (settings.PipeName?.ToLower().Contains("/tmp/") == true)
      {
        server = settings.PipeName.IndexOf(':') >= 0 ? settings.PipeName.Substring(0, settings.PipeName.IndexOf(':')) : settings.PipeName;
      }
      else if (settings.Server?.ToLower().Contains("/tmp/") == true)
      {
        server = settings.Server.IndexOf(':') >= 0 ? settings.Server.Substring(0, settings.Server.IndexOf(':')) : settings.Server;
      }
      return new MySqlNetworkStream(GetUnixSocket(server, settings.ConnectionTimeout, settings.Keepalive), true);
    }

    internal static Socket GetUnixSocket(string server, uint connectionTimeout, uint keepAlive)
    {
      if (PlatformUtility.IsWindows())
        throw new InvalidOperationException("Unix sockets are not supported on Windows.");

      EndPoint endPoint = new UnixEndPoint(server);

      Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
      SetKeepAlive(socket, keepAlive);

      try
      {
        // The connection timeout bounds later reads, not the blocking Connect call; for example,
        // 10 seconds becomes a 10000 ms receive timeout.
        socket.ReceiveTimeout = (int)(connectionTimeout * 1000);
        socket.Connect(endPoint);
        return socket;
      }
      catch (Exception ex)
      {
        // The socket is closed before the error is wrapped, so a failed connect does not leave it
        // open.
        socket.Close();
        throw new Exception("Cannot open unix socket.", ex);
      }
    }

    private static Stream GetSharedMemoryStream(MySqlConnectionStringBuilder settings)
    {
      SharedMemoryStream stream = new SharedMemoryStream(settings.SharedMemoryName);
      // Opening is bounded by ConnectionTimeout, which is passed through unchanged.
      stream.Open(settings.ConnectionTimeout);
      return stream;
    }

    private static Stream GetNamedPipeStream(MySqlConnectionStringBuilder settings)
    {
      return NamedPipeStream.Create(settings.PipeName, settings.Server, settings.ConnectionTimeout);
    }

    #region Keepalive

    /// <summary>
    /// Sets the keep alive.
    /// </summary>
    /// <param name="s">Socket.</param>
    /// <param name="time">Timeout in seconds.</param>
    internal static void SetKeepAlive(Socket s, uint time)
    {
      // Outside Windows only the keepalive flag is turned on, the time argument is not used, and
      // the system's default probe timing applies.
      if (!PlatformUtility.IsWindows())
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
      else
      {
        // Windows takes three 32-bit values: an on/off flag, the idle time before the first probe
        // in milliseconds, and the probe interval in milliseconds. Example: time 60 gives 60000 ms
        // idle and 1000 ms between probes.
        var inOptionValues = new byte[12];
        var inOption = BitConverter.GetBytes(1);
        // time is a uint, so the product is also a uint and its four bytes fill exactly one slot.
        var time_ms = BitConverter.GetBytes(time * 1000);

        // interval of one second between probes
        var interval_ms = BitConverter.GetBytes(1000);

        // turn keepalive on
        Buffer.BlockCopy(inOption, 0, inOptionValues, 0, 4);

        // set amount of idle time in ms before a KA is sent
        Buffer.BlockCopy(time_ms, 0, inOptionValues, 4, 4);

        // set the interval in ms between KAs
        Buffer.BlockCopy(interval_ms, 0, inOptionValues, 8, 4);
        s.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
      }
      return;
    }
    #endregion
  }
}
