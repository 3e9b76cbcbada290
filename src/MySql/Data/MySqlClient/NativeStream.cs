/*
 * A non-seekable Stream that forwards reads, writes and flushes to the transport stream
 * StreamCreator builds from the settings, and disposes that stream with itself. Open reports a
 * failure to get the stream, whether an exception or a null result, as a MySqlException with code
 * 1042.
 */
using System;
using System.IO;
using MySql.Data.Common;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// The stream to the server, over whichever transport the settings name (TCP, Unix socket, named pipe, shared memory).
  /// </summary>
  internal class NativeStream : Stream
  {
    private Stream baseStream;

    // isAsync: connections here are always opened synchronously
    public void Open(MySqlConnectionStringBuilder settings, bool isAsync)
    {
      try
      {
        baseStream = StreamCreator.GetStream(settings);
      }
      catch (Exception ex)
      {
        // Keeps the original exception as the inner exception.
        throw new MySqlException(Resources.UnableToConnectToHost, 1042, ex);
      }
      // A null stream without an exception gets the same error, with no inner exception.
      if (baseStream == null)
        throw new MySqlException(Resources.UnableToConnectToHost, 1042);
    }

    public override bool CanRead => baseStream.CanRead;
    public override bool CanWrite => baseStream.CanWrite;
    /// <summary>
    /// Length, Position, Seek and SetLength all throw NotSupportedException, consistent with
    /// CanSeek being false.
    /// </summary>
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => baseStream.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => baseStream.Write(buffer, offset, count);
    public override void Flush() => baseStream.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        baseStream?.Dispose();
      base.Dispose(disposing);
    }
  }
}
