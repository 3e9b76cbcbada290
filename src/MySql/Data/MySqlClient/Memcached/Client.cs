/*
 * Gives memcached clients a common base. The base class opens and closes one TCP socket, and a
 * subclass implements the cache operations over it. ReadAll lets a subclass read a reply of known
 * length, however the bytes arrive. NetworkByteOrder writes integers in big-endian order into
 * request buffers.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MySql.Data.MySqlClient.Memcached
{
  /// <summary>
  /// A connection to one memcached server and the operations a protocol carries out on it.
  /// </summary>
  public abstract class Client
  {
    protected string serverAddress;
    protected uint port;
    protected Socket socket;

    protected Client(string server, uint port)
    {
      serverAddress = server;
      this.port = port;
    }

    public virtual void Open()
    {
      socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
      socket.Connect(serverAddress, (int)port);
    }

    public virtual void Close()
    {
      // Closing before Open is a no-op.
      socket?.Close();
    }

    public abstract void Add(string key, object data, TimeSpan expiration);
    public abstract void Append(string key, object data);
    public abstract void Cas(string key, object data, TimeSpan expiration, ulong casUnique);
    public abstract void Decrement(string key, int amount);
    public abstract void Delete(string key);
    public abstract void FlushAll(TimeSpan delay);
    public abstract KeyValuePair<string, object> Get(string key);
    public abstract void Increment(string key, int amount);
    public abstract void Prepend(string key, object data);
    public abstract void Replace(string key, object data, TimeSpan expiration);
    public abstract void Set(string key, object data, TimeSpan expiration);

    // reads exactly count bytes of the reply
    protected static byte[] ReadAll(Socket socket, int count)
    {
      byte[] buffer = new byte[count];
      // Receive may return fewer bytes than asked, so the loop continues until count arrives. For
      // count 24, reads of 10 and then 14 finish it, while a return of 0 means the peer closed.
      for (int read = 0, n; read < count; read += n)
        if ((n = socket.Receive(buffer, read, count - read, SocketFlags.None)) == 0)
          throw new MemcachedException("The server closed the connection.");
      return buffer;
    }
  }

  /// <summary>
  /// Writes integers most significant byte first, as the binary protocol wants them.
  /// </summary>
  internal static class NetworkByteOrder
  {
    public static void Write(byte[] buffer, int offset, ushort value) => Write(buffer, offset, value, 2);
    public static void Write(byte[] buffer, int offset, uint value) => Write(buffer, offset, value, 4);
    public static void Write(byte[] buffer, int offset, ulong value) => Write(buffer, offset, value, 8);

    private static void Write(byte[] buffer, int offset, ulong value, int size)
    {
      // Bytes are filled from the end, shifting 8 bits each time. For ushort 0x1234 at offset 0,
      // buffer[1] becomes 0x34 and then buffer[0] becomes 0x12.
      for (int i = size - 1; i >= 0; i--, value >>= 8)
        buffer[offset + i] = (byte)value;
    }
  }
}
