/*
 * Holds one packet payload in a MemoryStream that serves for both reading and writing, with a
 * single shared Position. Built from a payload, it writes the bytes and rewinds so that reads
 * start at the first byte. Built from an encoding alone, it starts empty for writing. Integers are
 * little-endian, and strings use the packet's Encoding: length-prefixed, zero-terminated, or
 * running to a given length.
 */
using System;
using System.IO;
using System.Text;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// The payload of one protocol packet, read and written in the protocol's little-endian forms.
  /// </summary>
  internal class MySqlPacket
  {
    private readonly MemoryStream buffer = new MemoryStream();

    public MySqlPacket(Encoding encoding)
    {
      Encoding = encoding;
    }

    public MySqlPacket(Encoding encoding, byte[] payload) : this(encoding)
    {
      Write(payload);
      Position = 0;
    }

    public Encoding Encoding { get; }

    public int Position
    {
      get { return (int)buffer.Position; }
      set { buffer.Position = value; }
    }

    public int Length => (int)buffer.Length;

    // an EOF packet: 0xfe and no more than 8 bytes
    public bool IsLastPacket => Length > 0 && PeekByte() == 0xfe && Length < 9;

    public byte[] ToArray() => buffer.ToArray();

    /// <summary>
    /// Leaves Position at the new end, so further writes append there.
    /// </summary>
    public void Truncate(int length)
    {
      buffer.SetLength(length);
      buffer.Position = length;
    }

    #region Reading

    // past the end this gives 0xff, as MemoryStream answers -1
    public byte ReadByte() => (byte)buffer.ReadByte();

    public byte PeekByte() => buffer.GetBuffer()[Position];

    public int Read(byte[] bytes, int offset, int count) => buffer.Read(bytes, offset, count);

    /// <summary>
    /// Little-endian: the bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    public ulong ReadULong(int numBytes)
    {
      ulong value = 0;
      for (int i = 0; i < numBytes; i++)
        value |= (ulong)ReadByte() << (8 * i);
      return value;
    }

    /// <summary>
    /// A 4-byte value above int.MaxValue wraps to a negative int.
    /// </summary>
    public int ReadInteger(int numBytes) => (int)ReadULong(numBytes);

    // a length-encoded integer; -1 for 0xfb, the NULL marker
    public long ReadFieldLength()
    {
      byte b = ReadByte();
      switch (b)
      {
        case 0xfb: return -1;
        // Example: 0xfc, 0x10, 0x27 gives 10000.
        case 0xfc: return ReadInteger(2);
        case 0xfd: return ReadInteger(3);
        case 0xfe: return (long)ReadULong(8);
        default: return b;
      }
    }

    public string ReadString(long length)
    {
      byte[] bytes = new byte[length];
      Read(bytes, 0, (int)length);
      return Encoding.GetString(bytes);
    }

    public string ReadLenString() => ReadString(ReadFieldLength());

    // a string closed by a zero byte, or by the end of the packet
    public string ReadString()
    {
      byte[] bytes = buffer.GetBuffer();
      int end = Position;
      while (end < Length && bytes[end] != 0) end++;
      string s = Encoding.GetString(bytes, Position, end - Position);
      // Skips the closing zero, but never moves past Length when the string ran to the end.
      Position = Math.Min(end + 1, Length);
      return s;
    }

    #endregion

    #region Writing

    public void WriteByte(byte b) => buffer.WriteByte(b);

    public void Write(byte[] bytes) => buffer.Write(bytes, 0, bytes.Length);

    public void WriteInteger(long value, int numBytes)
    {
      for (int i = 0; i < numBytes; i++)
        WriteByte((byte)(value >> (8 * i)));
    }

    public void WriteInt32(int value) => WriteInteger(value, 4);

    public void WriteLength(long length)
    {
      // Mirrors ReadFieldLength: from 251 up a prefix is needed, since 0xfb to 0xfe are markers.
      // For example, 300 becomes 0xfc, 0x2c, 0x01.
      if (length < 251)
        WriteByte((byte)length);
      else if (length < 65536)
      {
        WriteByte(0xfc);
        WriteInteger(length, 2);
      }
      else if (length < 16777216)
      {
        WriteByte(0xfd);
        WriteInteger(length, 3);
      }
      else
      {
        WriteByte(0xfe);
        WriteInteger(length, 8);
      }
    }

    public void WriteStringNoNull(string s) => Write(Encoding.GetBytes(s));

    /// <summary>
    /// The closing zero is where the parameterless ReadString stops.
    /// </summary>
    public void WriteString(string s)
    {
      WriteStringNoNull(s);
      WriteByte(0);
    }

    public void WriteLenString(string s)
    {
      byte[] bytes = Encoding.GetBytes(s);
      // The prefix counts encoded bytes, not characters.
      WriteLength(bytes.Length);
      Write(bytes);
    }

    #endregion
  }
}
