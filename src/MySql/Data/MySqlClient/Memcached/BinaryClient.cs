/*
 * Implements memcached operations over the binary protocol by building one request frame per
 * operation, sending it on the inherited socket and reading back one reply. Each public operation
 * picks an opcode and one of the SendCommand overloads, which pairs an EncodeRequest overload with
 * GetResponse and ValidateResponse. Every call is therefore a strict send-then-receive round trip
 * on the shared socket. Frames use a 24-byte header followed by extras, key and value, with
 * multi-byte fields in network byte order. Only Get reads data out of the reply; the other
 * operations just check its status.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;

using System.Collections.Generic;

namespace MySql.Data.MySqlClient.Memcached
{
  public class BinaryClient : Client
  {
    private readonly Encoding utf8;

    public BinaryClient(string server, uint port) : base(server, port)
    {
      utf8 = Encoding.UTF8;
    }

    // the total body length, bytes 8 to 11 of the reply's header
    private static int ExtractTotalBodyLen(byte[] header)
    {
      // The bytes are assembled big-endian, so bytes 00 00 01 02 give 258.
      return header[8] << 24 | header[9] << 16 | header[10] << 8 | header[11];
    }

    public override void Add(string key, object data, TimeSpan expiration)
    {
      // The trailing true makes the request carry an 8-byte extras block holding flags and
      // expiration.
      SendCommand(0x80, 0x02, key, data, expiration, true);
    }

    public override void Append(string key, object data)
    {
      // Append and Prepend send no extras, so the expiration passed here is never encoded.
      SendCommand(0x80, 0x0e, key, data, TimeSpan.MinValue, false);
    }

    public override void Cas(string key, object data, TimeSpan expiration, ulong casUnique)
    {
      SendCommand(0x80, 0x01, key, data, expiration, true, casUnique);
    }

    public override void Decrement(string key, int amount)
    {
      // The amount goes into the delta field of a 20-byte extras block.
      SendCommand(0x80, 0x06, key, amount);
    }

    public override void Delete(string key)
    {
      SendCommand(0x80, 0x04, key);
    }

    public override void FlushAll(TimeSpan delay)
    {
      // FlushAll sends no key, only a 4-byte delay in the extras.
      SendCommand(0x80, 0x08, delay);
    }

    public override KeyValuePair<string, object> Get(string key)
    {
      string value;
      // A failed lookup throws here, before any pair is built.
      SendCommand(0x80, 0x00, key, out value);
      return new KeyValuePair<string, object>(key, value);
    }

    public override void Increment(string key, int amount)
    {
      SendCommand(0x80, 0x05, key, amount);
    }

    public override void Prepend(string key, object data)
    {
      SendCommand(0x80, 0x0f, key, data, TimeSpan.MinValue, false);
    }

    public override void Replace(string key, object data, TimeSpan expiration)
    {
      SendCommand(0x80, 0x03, key, data, expiration, true);
    }

    public override void Set(string key, object data, TimeSpan expiration)
    {
      SendCommand(0x80, 0x01, key, data, expiration, true);
    }

    private void SendCommand(byte magic, byte opcode, string key, object data, TimeSpan expiration, bool hasExtra, ulong casUnique = 0)
    {
      byte[] send = EncodeRequest(magic, opcode, key, data, expiration, hasExtra, casUnique);
      socket.Send(send);
      //
      byte[] response = GetResponse();
      // Reading the whole reply before returning keeps requests and replies paired on the shared
      // socket.
      ValidateResponse(response);
    }

    private void SendCommand(byte magic, byte opcode, string key, out string value)
    {
      byte[] send = EncodeRequest(magic, opcode, key);
      socket.Send(send);
      //
      byte[] response = GetResponse();
      ValidateResponse(response);
      // The key length sits at bytes 2-3 of the reply header, and the extras length at byte 4.
      int keyLen = (response[2] << 8) | response[3];
      // With 4 bytes of extras and the key "abc", the offset is 24+4+3 = 31, and every byte after
      // it is the value.
      int offset = 24 + response[4] + keyLen;
      value = utf8.GetString(response, offset, response.Length - offset);
    }

    private void SendCommand(byte magic, byte opcode, string key)
    {
      byte[] send = EncodeRequest(magic, opcode, key);
      socket.Send(send);
      //
      byte[] response = GetResponse();
      ValidateResponse(response);
    }

    private void SendCommand(byte magic, byte opcode, TimeSpan expiration)
    {
      byte[] send = EncodeRequest(magic, opcode, expiration);
      socket.Send(send);
      //
      byte[] response = GetResponse();
      ValidateResponse(response);
    }

    private void SendCommand(byte magic, byte opcode, string key, int amount)
    {
      byte[] send = EncodeRequest(magic, opcode, key, amount);
      socket.Send(send);
      //
      byte[] response = GetResponse();
      ValidateResponse(response);
    }

    private byte[] GetResponse()
    {
      // The header is read first because its bytes 8 to 11 say how much body follows.
      byte[] header = ReadAll(socket, 24);
      int bodyLen = ExtractTotalBodyLen(header);
      // With an empty body, the header alone is the whole reply.
      if (bodyLen == 0) return header;
      //
      byte[] body = ReadAll(socket, bodyLen);
      MemoryStream ms = new MemoryStream();
      WriteToMemoryStream(header, ms);
      WriteToMemoryStream(body, ms);
      return ms.ToArray();
    }

    private void ValidateResponse(byte[] response)
    {
      // Byte 7 is the low byte of the big-endian status field at bytes 6-7, and any nonzero value
      // there counts as failure.
      if (response[7] != 0)
        throw new MemcachedException("Operation was not successful");
    }

    private byte[] EncodeRequest(byte magic, byte opcode, string key, object data, TimeSpan expiration, bool hasExtra, ulong casUnique)
    {
      byte[] keyBytes = utf8.GetBytes(key);
      // Data travels as the UTF-8 text of Convert.ToString, so numbers and other objects are sent
      // in their string form.
      byte[] dataBytes = utf8.GetBytes(Convert.ToString(data));

      // The 8 extras bytes are 4 bytes of flags, left zero, and 4 bytes of expiration.
      byte extraLen = (byte)(hasExtra ? 8 : 0);
      byte[] header = new byte[24 + extraLen];
      //
      header[0] = magic;
      header[1] = opcode;
      NetworkByteOrder.Write(header, 2, (ushort)keyBytes.Length);
      header[4] = extraLen;
      // The total body counts key, extras and value: the key "k" and the value "v" with extras
      // give 1+8+1 = 10.
      NetworkByteOrder.Write(header, 8, (uint)(keyBytes.Length + extraLen + dataBytes.Length));
      // a nonzero CAS value stores only over the item that still has it
      NetworkByteOrder.Write(header, 16, casUnique);
      //
      if (hasExtra)
      {
        // TimeSpan.MinValue is encoded as 0; any other value becomes whole seconds, so 90 seconds
        // becomes 90.
        int expTime = expiration == TimeSpan.MinValue ? 0 : (int)expiration.TotalSeconds;
        // Offset 28 skips the 24-byte header and the 4 flag bytes.
        NetworkByteOrder.Write(header, 28, (uint)expTime);
      }
      //
      MemoryStream ms = new MemoryStream();
      WriteToMemoryStream(header, ms);
      WriteToMemoryStream(keyBytes, ms);
      WriteToMemoryStream(dataBytes, ms);
      return ms.ToArray();
    }

    private byte[] EncodeRequest(byte magic, byte opcode, string key)
    {
      byte[] keyBytes = utf8.GetBytes(key);
      byte[] header = new byte[24];
      //
      header[0] = magic;
      header[1] = opcode;
      NetworkByteOrder.Write(header, 2, (ushort)keyBytes.Length);
      // With no extras or value, the body length equals the key length.
      NetworkByteOrder.Write(header, 8, (uint)keyBytes.Length);
      //
      MemoryStream ms = new MemoryStream();
      WriteToMemoryStream(header, ms);
      WriteToMemoryStream(keyBytes, ms);
      return ms.ToArray();
    }

    private byte[] EncodeRequest(byte magic, byte opcode, TimeSpan expiration)
    {
      byte extraLen = 4;
      int expTime = expiration == TimeSpan.MinValue ? 0 : (int)expiration.TotalSeconds;
      byte[] send = new byte[24 + extraLen];
      //
      send[0] = magic;
      send[1] = opcode;
      send[4] = extraLen;
      // The body here is only the 4 extras bytes, since there is no key or value.
      NetworkByteOrder.Write(send, 8, (uint)extraLen);
      // The delay fills the whole extras block right after the header.
      NetworkByteOrder.Write(send, 24, (uint)expTime);
      return send;
    }

    private byte[] EncodeRequest(byte magic, byte opcode, string key, int amount)
    {
      byte[] keyBytes = utf8.GetBytes(key);
      byte extraLen = 20;
      byte[] header = new byte[24 + extraLen];
      //
      header[0] = magic;
      header[1] = opcode;
      NetworkByteOrder.Write(header, 2, (ushort)keyBytes.Length);
      header[4] = extraLen;
      NetworkByteOrder.Write(header, 8, (uint)(keyBytes.Length + extraLen));
      //
      unchecked
      {
        // Unchecked keeps the cast of a negative amount from throwing when overflow checking is
        // on; -1 becomes 0xFFFFFFFFFFFFFFFF.
        NetworkByteOrder.Write(header, 24, (ulong)amount);      // delta value
        NetworkByteOrder.Write(header, 32, (ulong)0);           // initial value
        NetworkByteOrder.Write(header, 40, uint.MaxValue);      // avoids adding a record if the key doesn't already exist
      }
      //
      MemoryStream ms = new MemoryStream();
      WriteToMemoryStream(header, ms);
      WriteToMemoryStream(keyBytes, ms);
      return ms.ToArray();
    }

    private void WriteToMemoryStream(byte[] bytes, MemoryStream ms)
    {
      // The encoders call this in header, key, value order, which is the order the frame needs.
      ms.Write(bytes, 0, bytes.Length);
    }
  }
}
