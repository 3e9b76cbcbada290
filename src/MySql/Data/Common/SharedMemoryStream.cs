/*
 * Carries a byte stream over the server's shared memory on Windows. Open must run first: it
 * signals a connect request, reads the connection number the answer leaves in the connect block,
 * and opens that connection's data block and events by name. Read and Write then take turns on
 * that single data block, which holds a length at offset 0 and the payload from offset 4, and they
 * hand turns back and forth through the events.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using MySql.Data.MySqlClient;

namespace MySql.Data.Common
{
  /// <summary>
  /// The server's shared memory transport (Windows only): a connect request answered with a connection number,
  /// then a data block and events for each side's reads and writes.
  /// </summary>
  internal class SharedMemoryStream : Stream
  {
    /// <summary>
    /// The first 4 bytes of the data block hold the length, which leaves 16000 payload bytes for
    /// each turn.
    /// </summary>
    private const int BufferLength = 16004;
    private readonly string memoryName;
    private MemoryMappedFile data;
    private MemoryMappedViewAccessor view;
    private EventWaitHandle serverRead, serverWrote, clientRead, clientWrote, connectionClosed;
    /// <summary>
    /// bytesLeft counts the bytes of the server's last block not yet given to callers; readPosition
    /// is where the next of those bytes sits in the view.
    /// </summary>
    private int bytesLeft, readPosition;

    public SharedMemoryStream(string memoryName)
    {
      this.memoryName = memoryName;
    }

    public void Open(uint timeout)
    {
      if (!PlatformUtility.IsWindows())
        throw new MySqlException(Resources.SharedMemoryWindowsOnly);
      int connection;
      using (var request = EventWaitHandle.OpenExisting(memoryName + "_CONNECT_REQUEST"))
      using (var answer = EventWaitHandle.OpenExisting(memoryName + "_CONNECT_ANSWER"))
      using (var connectData = MemoryMappedFile.OpenExisting(memoryName + "_CONNECT_DATA"))
      using (var connectView = connectData.CreateViewAccessor())
      {
        request.Set();
        if (!answer.WaitOne((int)timeout * 1000))
          throw new MySqlException(Resources.UnableToConnectToHost);
        connection = connectView.ReadInt32(0);
      }
      // Each per-connection object name carries the number, so memory name MYSQL with connection 7
      // gives MYSQL_7_DATA.
      string prefix = memoryName + "_" + connection + "_";
      data = MemoryMappedFile.OpenExisting(prefix + "DATA");
      view = data.CreateViewAccessor();
      serverRead = EventWaitHandle.OpenExisting(prefix + "SERVER_READ");
      serverWrote = EventWaitHandle.OpenExisting(prefix + "SERVER_WROTE");
      clientRead = EventWaitHandle.OpenExisting(prefix + "CLIENT_READ");
      clientWrote = EventWaitHandle.OpenExisting(prefix + "CLIENT_WROTE");
      connectionClosed = EventWaitHandle.OpenExisting(prefix + "CONNECTION_CLOSED");
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (bytesLeft == 0)
      {
        // A new block is awaited only once the last one is used up. Index 1 means the connection
        // closed, which is reported as end of stream by returning 0.
        if (WaitHandle.WaitAny(new WaitHandle[] { serverWrote, connectionClosed }) == 1)
          return 0;
        bytesLeft = view.ReadInt32(0);
        readPosition = 4;
      }
      // A smaller count takes part of the block and leaves the rest for later reads: a 100-byte
      // block read with count 60 returns 60 and then 40.
      int n = Math.Min(count, bytesLeft);
      view.ReadArray(readPosition, buffer, offset, n);
      readPosition += n;
      bytesLeft -= n;
      // The server may overwrite the block only after this signal, so it is sent once the whole
      // block has been consumed.
      if (bytesLeft == 0)
        clientRead.Set();
      return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      while (count > 0)
      {
        // Large writes go out in turns; 40000 bytes become blocks of 16000, 16000 and 8000, and
        // each waits for the server to read the one before.
        int n = Math.Min(count, BufferLength - 4);
        view.Write(0, n);
        view.WriteArray(4, buffer, offset, n);
        clientWrote.Set();
        if (WaitHandle.WaitAny(new WaitHandle[] { serverRead, connectionClosed }) == 1)
          throw new IOException(Resources.WriteToStreamFailed);
        offset += n;
        count -= n;
      }
    }

    public override void Flush() { }

    public override void Close()
    {
      connectionClosed?.Set();
      view?.Dispose();
      data?.Dispose();
      base.Close();
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
  }
}
