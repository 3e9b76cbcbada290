// Stand-in for the SSH library's common types (Renci.SshNet.Common), whose key-exchange bases are internal in the
// served SSH.NET package: BigInteger over System.Numerics.BigInteger, SshData with the wire forms the key exchange
// uses (byte, uint32, string, binary string, mpint), the message event arguments and the connection exception.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Renci.SshNet.Common
{
  public readonly struct BigInteger : IEquatable<BigInteger>
  {
    private readonly System.Numerics.BigInteger value;

    private BigInteger(System.Numerics.BigInteger value)
    {
      this.value = value;
    }

    // from big-endian two's complement bytes, as an mpint carries them
    public BigInteger(byte[] data) : this(new System.Numerics.BigInteger(data, false, true)) { }

    public static implicit operator BigInteger(int value) => new BigInteger(value);

    // big-endian two's complement, shortest form; zero is empty
    public byte[] ToByteArray() => value.IsZero ? new byte[0] : value.ToByteArray(false, true);

    public static BigInteger ModPow(BigInteger value, BigInteger exponent, BigInteger modulus) =>
      new BigInteger(System.Numerics.BigInteger.ModPow(value.value, exponent.value, modulus.value));

    // a positive number of the given bits, from a cryptographic source
    public static BigInteger Random(int bits)
    {
      byte[] bytes = RandomNumberGenerator.GetBytes(bits / 8 + 1);
      bytes[0] = 0;
      return new BigInteger(bytes);
    }

    public bool Equals(BigInteger other) => value.Equals(other.value);
    public override bool Equals(object obj) => obj is BigInteger other && Equals(other);
    public override int GetHashCode() => value.GetHashCode();
    public override string ToString() => value.ToString();
  }

  /// <summary>
  /// Data in the SSH wire forms: SaveData writes it for GetBytes, LoadData reads what Load is given.
  /// </summary>
  public abstract class SshData
  {
    private MemoryStream stream;

    protected virtual int BufferCapacity => 0;

    protected abstract void LoadData();

    protected abstract void SaveData();

    public byte[] GetBytes()
    {
      stream = new MemoryStream(BufferCapacity);
      SaveData();
      return stream.ToArray();
    }

    public void Load(byte[] data)
    {
      stream = new MemoryStream(data);
      LoadData();
    }

    protected void Write(byte value) => stream.WriteByte(value);

    protected void Write(uint value)
    {
      for (int shift = 24; shift >= 0; shift -= 8)
        Write((byte)(value >> shift));
    }

    protected void Write(string value) => WriteBinaryString(Encoding.UTF8.GetBytes(value));

    protected void WriteBinaryString(byte[] value)
    {
      Write((uint)value.Length);
      stream.Write(value, 0, value.Length);
    }

    protected void Write(BigInteger value) => WriteBinaryString(value.ToByteArray());

    protected byte ReadByte()
    {
      int value = stream.ReadByte();
      return value < 0 ? throw new SshException("The data ended early.") : (byte)value;
    }

    protected uint ReadUInt32() => (uint)(ReadByte() << 24 | ReadByte() << 16 | ReadByte() << 8 | ReadByte());

    protected byte[] ReadBinary()
    {
      byte[] value = new byte[ReadUInt32()];
      if (stream.Read(value, 0, value.Length) < value.Length)
        throw new SshException("The data ended early.");
      return value;
    }

    protected string ReadString() => Encoding.UTF8.GetString(ReadBinary());

    protected BigInteger ReadBigInt() => new BigInteger(ReadBinary());
  }

  public class MessageEventArgs<T> : EventArgs
  {
    public MessageEventArgs(T message)
    {
      Message = message;
    }

    public T Message { get; }
  }

  public class SshException : Exception
  {
    public SshException(string message) : base(message) { }
  }

  public class SshConnectionException : SshException
  {
    public SshConnectionException(string message) : base(message) { }
  }
}
