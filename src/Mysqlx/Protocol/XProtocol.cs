/*
 * Frames X protocol messages over a stream and turns row fields and bound values into and out of
 * the protocol's encodings. XProtocol writes each message behind a length-and-type header. Reading
 * works by peeking: PeekType reads messages, folds notices into the affected-row and insert-id
 * counters and throws on errors, until it holds one other message, which Read then parses and
 * releases. Send clears the counters, so they show only what arrived after the latest statement.
 * XResultDriver carries what a result reads with, and XProtocolEncoder parses field bytes by
 * column type and builds Scalars for arguments.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Google.Protobuf;
using Mysqlx;
using Mysqlx.Datatypes;
using Mysqlx.Notice;
using Mysqlx.Resultset;
using MySql.Data.MySqlClient;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Protocol.X;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol
{
  /// <summary>
  /// Frames messages on the stream: a 4-byte little-endian length (type byte and payload), the type byte,
  /// the payload.
  /// </summary>
  internal class XProtocol
  {
    private readonly Stream stream;
    /// <summary>
    /// The one message PeekType has read ahead and Read has not yet taken; a null type means
    /// nothing is held and the payload is stale.
    /// </summary>
    private ServerMessages.Types.Type? pendingType;
    private byte[] pendingPayload;

    public XProtocol(Stream stream)
    {
      this.stream = stream;
    }

    // what the notices of the last statement told
    public ulong RowsAffected { get; private set; }
    public ulong LastInsertId { get; private set; }

    public bool HasResult { get; private set; }

    public DateTime LastActive { get; private set; } = DateTime.Now;

    public void Send(ClientMessages.Types.Type type, IMessage message)
    {
      byte[] payload = message.ToByteArray();
      byte[] header = new byte[5];
      // The length counts the type byte as well, so a 10-byte payload is announced as 11.
      BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length + 1);
      header[4] = (byte)type;
      stream.Write(header, 0, 5);
      stream.Write(payload, 0, payload.Length);
      stream.Flush();
      // Cleared on every send, so counts from an earlier statement's notices never carry into the
      // reply of this one.
      RowsAffected = LastInsertId = 0;
      LastActive = DateTime.Now;
    }

    // the type of the next message; notices are taken in passing, and an error is raised
    public ServerMessages.Types.Type PeekType()
    {
      // A held message is returned again without touching the stream, so PeekType can be called
      // any number of times before Read.
      while (pendingType == null)
      {
        byte[] header = MySqlStream.ReadFully(stream, 5);
        var type = (ServerMessages.Types.Type)header[4];
        // One is taken off because the length includes the type byte already read: a length of 11
        // leaves a 10-byte payload.
        byte[] payload = MySqlStream.ReadFully(stream, BinaryPrimitives.ReadInt32LittleEndian(header) - 1);
        if (type == ServerMessages.Types.Type.Notice)
          TakeNotice(Frame.Parser.ParseFrom(payload));
        else if (type == ServerMessages.Types.Type.Error)
        {
          var error = Error.Parser.ParseFrom(payload);
          // The error message is consumed and nothing is held, so the next peek reads on from the
          // stream.
          throw new MySqlException(error.Code, error.SqlState, error.Msg);
        }
        else
        {
          pendingType = type;
          pendingPayload = payload;
        }
      }
      return pendingType.Value;
    }

    public T Read<T>(ServerMessages.Types.Type type, MessageParser<T> parser) where T : IMessage<T>
    {
      // On a mismatch the held message stays pending and nothing is consumed.
      if (PeekType() != type)
        throw new MySqlException($"Expected {type} from the server, not {pendingType}.");
      // Cleared before parsing so the next PeekType goes back to the stream even if parsing
      // throws.
      pendingType = null;
      return parser.ParseFrom(pendingPayload);
    }

    public Mysqlx.Resultset.Row NextRow()
    {
      // Any message other than a row, such as the end of the rows, is left pending for the caller
      // to read.
      HasResult = PeekType() == ServerMessages.Types.Type.ResultsetRow;
      return HasResult ? Read(ServerMessages.Types.Type.ResultsetRow, Mysqlx.Resultset.Row.Parser) : null;
    }

    private void TakeNotice(Frame frame)
    {
      if (frame.Type != Frame.Types.Type.SessionStateChanged)
        return;
      // Only the first value of the change is used; other parameters are ignored.
      var change = SessionStateChanged.Parser.ParseFrom(frame.Payload);
      if (change.Param == SessionStateChanged.Types.Parameter.RowsAffected)
        RowsAffected = change.Value[0].VUnsignedInt;
      else if (change.Param == SessionStateChanged.Types.Parameter.GeneratedInsertId)
        LastInsertId = change.Value[0].VUnsignedInt;
    }
  }

  /// <summary>
  /// What a result reads with: the session's protocol and encoding, and the columns of the result set read.
  /// </summary>
  internal class XResultDriver
  {
    public XResultDriver(XProtocol protocol, Encoding encoding)
    {
      Protocol = protocol;
      Encoding = encoding;
    }

    public XProtocol Protocol { get; }
    public Encoding Encoding { get; }
    public Column[] Metadata { get; set; } = new Column[0];
  }

  /// <summary>
  /// Values to and from the protocol's encodings.
  /// </summary>
  internal class XProtocolEncoder
  {
    private readonly Encoding encoding;

    public XProtocolEncoder(Encoding encoding)
    {
      this.encoding = encoding;
    }

    // an empty field is NULL; strings end with a zero byte
    public object ParseValue(byte[] data, ColumnType type)
    {
      // An empty field is taken as NULL before the column type is looked at.
      if (data.Length == 0)
        return null;
      switch (type)
      {
        // Read as an unsigned varint and narrowed to a byte.
        case ColumnType.Tinyint: return (byte)new CodedInputStream(data).ReadUInt64();
        // Signed columns use the zigzag varint, which ReadSInt64 decodes.
        case ColumnType.Int: return new CodedInputStream(data).ReadSInt64();
        case ColumnType.UInt:
        case ColumnType.Bit: return new CodedInputStream(data).ReadUInt64();
        case ColumnType.Float:
        // Exactly four bytes decode as a float, any other length as a double.
        case ColumnType.Double: return Decode(new FloatDecoder(data.Length == 4), data);
        case ColumnType.Set: return Decode(new SetDecoder(), data);
        case ColumnType.Datetime: return Decode(new XDateTimeDecoder(), data);
        case ColumnType.Time: return Decode(new XTimeDecoder(), data);
        // The last byte, the terminating zero, is dropped: bytes 'a', 'b', 0 give "ab".
        default: return encoding.GetString(data, 0, data.Length - 1);
      }
    }

    private static object Decode(ValueDecoder decoder, byte[] data)
    {
      // Each call gives the decoder a fresh, empty Column before it sets itself up.
      decoder.Metadata = new Column();
      decoder.SetMetadata();
      return decoder.ClrValueDecoder(data);
    }

    public static Scalar EncodeScalar(object value)
    {
      switch (value)
      {
        case null: return new Scalar { Type = Scalar.Types.Type.VNull };
        case bool b: return new Scalar { Type = Scalar.Types.Type.VBool, VBool = b };
        case float f: return new Scalar { Type = Scalar.Types.Type.VFloat, VFloat = f };
        case double d: return new Scalar { Type = Scalar.Types.Type.VDouble, VDouble = d };
        case ulong u: return new Scalar { Type = Scalar.Types.Type.VUint, VUnsignedInt = u };
        case byte[] bytes: return new Scalar { Type = Scalar.Types.Type.VOctets, VOctets = new Scalar.Types.Octets { Value = ByteString.CopyFrom(bytes) } };
        // Sent as text with six fractional digits, in the form yyyy-MM-dd HH:mm:ss.ffffff.
        case DateTime dt: return EncodeScalar(dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
        // Smaller integer types widen to long and go as signed; ulong matched earlier and goes as
        // unsigned.
        case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _:
          return new Scalar { Type = Scalar.Types.Type.VSint, VSignedInt = Convert.ToInt64(value) };
        // Anything else, such as decimal or string, goes as its invariant-culture text in UTF-8.
        default:
          return new Scalar
          {
            Type = Scalar.Types.Type.VString,
            VString = new Scalar.Types.String { Value = ByteString.CopyFromUtf8(Convert.ToString(value, CultureInfo.InvariantCulture)) }
          };
      }
    }
  }
}

namespace Mysqlx.Resultset
{
  internal sealed partial class Row
  {
    public byte[] GetBytes(int index) => Field[index].ToByteArray();
  }
}
