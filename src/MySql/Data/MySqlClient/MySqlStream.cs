/*
 * Frames packets on the connection's stream, each as a 3-byte little-endian length, a sequence
 * byte and the payload. ReadPacket joins maximum-size chunks into one payload and turns an error
 * packet into a MySqlException. SendPacket splits large payloads the same way. SequenceByte is
 * shared: a read sets it to one past the received number so the next send continues the sequence,
 * and each sent chunk increments it.
 */
using System;
using System.IO;
using System.Text;
using MySql.Data.Common;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Reads and writes protocol packets (3-byte length, sequence byte, payload) on the connection's stream.
  /// </summary>
  internal class MySqlStream
  {
    internal const int MaxPayload = 0xffffff;
    private Stream stream;
    private readonly Encoding encoding;

    public MySqlStream(Encoding encoding)
    {
      this.encoding = encoding;
    }

    public MySqlStream(Stream baseStream, Encoding encoding, bool compress) : this(encoding)
    {
      stream = compress ? new CompressedStream(baseStream) : baseStream;
    }

    public byte SequenceByte { get; set; }

    public void Open(Stream baseStream)
    {
      stream = baseStream;
    }

    public void EnableCompression(DBVersion version)
    {
      stream = new CompressedStream(stream);
    }

    public void Close()
    {
      stream.Close();
    }

    public MySqlPacket ReadPacket()
    {
      var payload = new MemoryStream();
      int length;
      do
      {
        byte[] header = ReadFully(stream, 4);
        length = header[0] | header[1] << 8 | header[2] << 16;
        // Being a byte, it wraps from 255 to 0.
        SequenceByte = (byte)(header[3] + 1);
        payload.Write(ReadFully(stream, length), 0, length);
      } while (length == MaxPayload);

      var packet = new MySqlPacket(encoding, payload.ToArray());
      // An error packet is 0xff, a 2-byte code, an optional '#' with a 5-character state (HY000
      // otherwise), then the message to the end.
      if (packet.Length > 0 && packet.PeekByte() == 0xff)
      {
        packet.ReadByte();
        int code = packet.ReadInteger(2);
        string state = "HY000";
        if (packet.PeekByte() == '#')
        {
          packet.ReadByte();
          state = packet.ReadString(5);
        }
        throw new MySqlException((uint)code, state, packet.ReadString());
      }
      return packet;
    }

    public void SendPacket(MySqlPacket packet)
    {
      byte[] payload = packet.ToArray();
      int offset = 0;
      try
      {
        do
        {
          // Example: 16777216 bytes go out as chunks of 16777215 and 1.
          int length = Math.Min(payload.Length - offset, MaxPayload);
          stream.Write(new byte[] { (byte)length, (byte)(length >> 8), (byte)(length >> 16), SequenceByte++ }, 0, 4);
          stream.Write(payload, offset, length);
          offset += length;
          // a payload of exactly the maximum is closed by an empty packet
          if (length < MaxPayload) break;
        } while (true);
        stream.Flush();
      }
      catch (IOException ex)
      {
        throw new MySqlException(Resources.WriteToStreamFailed, true, ex);
      }
    }

    internal static byte[] ReadFully(Stream stream, int count)
    {
      byte[] bytes = new byte[count];
      try
      {
        for (int read = 0, n; read < count; read += n)
          if ((n = stream.Read(bytes, read, count - read)) == 0)
            throw new EndOfStreamException();
      }
      catch (IOException ex)
      {
        throw new MySqlException(Resources.ReadFromStreamFailed, true, ex);
      }
      return bytes;
    }
  }
}
