// Stand-in for a MySQL server's X plugin, which nothing on this machine provides: it listens on
// 127.0.0.1:33060 (or the port given first), speaks the X protocol messages of src/Mysqlx/Protos, and does
// the work on the MariaDB named by the second argument (by default the one tests/servers.sh starts). With a
// certificate and its key (PEM files, the third and fourth arguments) it switches a connection to TLS when asked.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Google.Protobuf;
using Mysqlx;
using Mysqlx.Connection;
using Mysqlx.Datatypes;
using Mysqlx.Notice;
using Mysqlx.Resultset;
using Mysqlx.Session;
using Mysqlx.Sql;
using MySqlConnector;

int port = args.Length > 0 ? int.Parse(args[0]) : 33060;
string mariadb = args.Length > 1 ? args[1] : "server=127.0.0.1;port=3306";
X509Certificate2 certificate = args.Length > 3 ? X509Certificate2.CreateFromPemFile(args[2], args[3]) : null;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
while (true)
{
  TcpClient client = await listener.AcceptTcpClientAsync();
  _ = Task.Run(() => new XSession(client, mariadb, certificate).Serve());
}

/// <summary>
/// One client connection and the MariaDB connection it logged in with.
/// </summary>
partial class XSession
{
  private readonly TcpClient client;
  private readonly string mariadb;
  private readonly X509Certificate2 certificate;
  private Stream stream;
  private MySqlConnection db;

  public XSession(TcpClient client, string mariadb, X509Certificate2 certificate)
  {
    this.client = client;
    this.mariadb = mariadb;
    this.certificate = certificate;
    stream = client.GetStream();
  }

  public void Serve()
  {
    try
    {
      while (true)
      {
        byte[] header = ReadFully(5);
        var type = (ClientMessages.Types.Type)header[4];
        byte[] payload = ReadFully(BinaryPrimitives.ReadInt32LittleEndian(header) - 1);
        try
        {
          if (type == ClientMessages.Types.Type.ConClose)
          {
            Send(ServerMessages.Types.Type.Ok, new Ok());
            return;
          }
          Handle(type, payload);
        }
        catch (Exception ex) when (ex is not IOException)
        {
          var error = ex as MySqlException;
          Send(ServerMessages.Types.Type.Error, new Error { Code = (uint)(error?.Number ?? 5000), SqlState = error?.SqlState ?? "HY000", Msg = ex.Message });
        }
      }
    }
    catch (IOException) { }
    finally
    {
      db?.Dispose();
      client.Dispose();
    }
  }

  private void Handle(ClientMessages.Types.Type type, byte[] payload)
  {
    switch (type)
    {
      // The mechanism name is not read, and the data is always split as PLAIN, unlike the X
      // plugin, which also takes MYSQL41 and SHA256_MEMORY.
      case ClientMessages.Types.Type.SessAuthenticateStart:
        // PLAIN: schema, user and password, which MariaDB checks by logging in
        string[] parts = AuthenticateStart.Parser.ParseFrom(payload).AuthData.ToStringUtf8().Split('\0');
        var settings = new MySqlConnectionStringBuilder(mariadb) { Database = parts[0], UserID = parts[1], Password = parts[2], AllowUserVariables = true, UseAffectedRows = true };
        db = new MySqlConnection(settings.ConnectionString);
        db.Open();
        Send(ServerMessages.Types.Type.SessAuthenticateOk, new AuthenticateOk());
        break;
      // Any capabilities set is taken as a request for TLS without reading which capabilities it
      // names, while the X plugin sets each one it is given.
      case ClientMessages.Types.Type.ConCapabilitiesSet:
        // tls: Ok, then the handshake on the same connection
        if (certificate == null)
          throw new InvalidOperationException("Capability 'tls' is not supported: the server has no certificate");
        Send(ServerMessages.Types.Type.Ok, new Ok());
        var tls = new SslStream(stream);
        tls.AuthenticateAsServer(certificate);
        Console.WriteLine($"TLS {tls.SslProtocol} {tls.NegotiatedCipherSuite}");
        stream = tls;
        break;
      case ClientMessages.Types.Type.SessReset:
        db.ResetConnectionAsync().GetAwaiter().GetResult();
        Send(ServerMessages.Types.Type.Ok, new Ok());
        break;
      case ClientMessages.Types.Type.SqlStmtExecute:
        var statement = StmtExecute.Parser.ParseFrom(payload);
        if (statement.Namespace == "mysqlx")
        {
          Admin(statement);
          break;
        }
        var command = new MySqlCommand(statement.Stmt.ToStringUtf8(), db);
        foreach (Any arg in statement.Args)
          command.Parameters.Add(new MySqlParameter { Value = ToValue(arg.Scalar) });
        SendResults(command);
        break;
      default:
        HandleCrud(type, payload);
        break;
    }
  }

  partial void HandleCrud(ClientMessages.Types.Type type, byte[] payload);

  private static object ToValue(Scalar scalar) => scalar.Type switch
  {
    Scalar.Types.Type.VSint => scalar.VSignedInt,
    Scalar.Types.Type.VUint => scalar.VUnsignedInt,
    Scalar.Types.Type.VDouble => scalar.VDouble,
    Scalar.Types.Type.VFloat => scalar.VFloat,
    Scalar.Types.Type.VBool => scalar.VBool,
    Scalar.Types.Type.VString => scalar.VString.Value.ToStringUtf8(),
    Scalar.Types.Type.VOctets => scalar.VOctets.Value.ToByteArray(),
    _ => DBNull.Value
  };

  // each result set (column metadata, rows, a done marker), the counts as notices, then the statement's end
  private void SendResults(MySqlCommand command)
  {
    int sets = 0, affected;
    using (MySqlDataReader reader = command.ExecuteReader())
    {
      do
      {
        if (reader.FieldCount == 0)
          continue;
        if (sets++ > 0)
          Send(ServerMessages.Types.Type.ResultsetFetchDoneMoreResultsets, new FetchDoneMoreResultsets());
        var types = reader.GetColumnSchema().Select(column => SendColumn((MySqlDbColumn)column)).ToArray();
        while (reader.Read())
        {
          var row = new Row();
          for (int i = 0; i < types.Length; i++)
            row.Field.Add(ByteString.CopyFrom(Encode(reader.GetValue(i), types[i])));
          Send(ServerMessages.Types.Type.ResultsetRow, row);
        }
      } while (reader.NextResult());
      affected = reader.RecordsAffected;
    }
    if (sets > 0)
      Send(ServerMessages.Types.Type.ResultsetFetchDone, new FetchDone());
    if (affected >= 0)
      Notice(SessionStateChanged.Types.Parameter.RowsAffected, (ulong)affected);
    if (command.LastInsertedId > 0)
      Notice(SessionStateChanged.Types.Parameter.GeneratedInsertId, (ulong)command.LastInsertedId);
    Send(ServerMessages.Types.Type.SqlStmtExecuteOk, new StmtExecuteOk());
  }

  private void Notice(SessionStateChanged.Types.Parameter parameter, ulong value)
  {
    var change = new SessionStateChanged { Param = parameter, Value = { new Scalar { Type = Scalar.Types.Type.VUint, VUnsignedInt = value } } };
    Send(ServerMessages.Types.Type.Notice, new Frame { Type = Frame.Types.Type.SessionStateChanged, Payload = change.ToByteString() });
  }

  private ColumnMetaData.Types.FieldType SendColumn(MySqlDbColumn column)
  {
    var type = column.ProviderType switch
    {
      MySqlDbType.Bool or MySqlDbType.Byte or MySqlDbType.Int16 or MySqlDbType.Int24 or MySqlDbType.Int32 or MySqlDbType.Int64 or MySqlDbType.Year
        => ColumnMetaData.Types.FieldType.Sint,
      MySqlDbType.UByte or MySqlDbType.UInt16 or MySqlDbType.UInt24 or MySqlDbType.UInt32 or MySqlDbType.UInt64 => ColumnMetaData.Types.FieldType.Uint,
      MySqlDbType.Bit => ColumnMetaData.Types.FieldType.Bit,
      MySqlDbType.Float => ColumnMetaData.Types.FieldType.Float,
      MySqlDbType.Double => ColumnMetaData.Types.FieldType.Double,
      MySqlDbType.DateTime or MySqlDbType.Date or MySqlDbType.Timestamp or MySqlDbType.Newdate => ColumnMetaData.Types.FieldType.Datetime,
      MySqlDbType.Time => ColumnMetaData.Types.FieldType.Time,
      MySqlDbType.Set => ColumnMetaData.Types.FieldType.Set,
      MySqlDbType.Enum => ColumnMetaData.Types.FieldType.Enum,
      _ => ColumnMetaData.Types.FieldType.Bytes
    };
    Send(ServerMessages.Types.Type.ResultsetColumnMetaData, new ColumnMetaData
    {
      Type = type,
      Name = column.ColumnName,
      Length = (uint)(column.ColumnSize ?? 0),
      Collation = column.DataType == typeof(byte[]) ? 63UL : 45UL
    });
    return type;
  }

  // the X protocol's encoding of a value; NULL is empty
  private static byte[] Encode(object value, ColumnMetaData.Types.FieldType type)
  {
    if (value is DBNull)
      return new byte[0];
    if (type == ColumnMetaData.Types.FieldType.Bytes || type == ColumnMetaData.Types.FieldType.Enum)
      return (value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)))
        .Append((byte)0).ToArray();
    var bytes = new MemoryStream();
    var output = new CodedOutputStream(bytes);
    switch (type)
    {
      case ColumnMetaData.Types.FieldType.Sint: output.WriteSInt64(Convert.ToInt64(value)); break;
      case ColumnMetaData.Types.FieldType.Uint:
      case ColumnMetaData.Types.FieldType.Bit: output.WriteUInt64(Convert.ToUInt64(value)); break;
      case ColumnMetaData.Types.FieldType.Double: output.WriteDouble(Convert.ToDouble(value)); break;
      case ColumnMetaData.Types.FieldType.Float: output.WriteFloat(Convert.ToSingle(value)); break;
      case ColumnMetaData.Types.FieldType.Datetime:
        var d = (DateTime)value;
        foreach (int part in new[] { d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, (int)(d.Ticks % TimeSpan.TicksPerSecond / 10) })
          output.WriteUInt64((ulong)part);
        break;
      case ColumnMetaData.Types.FieldType.Time:
        var t = (TimeSpan)value;
        output.WriteRawTag((byte)(t < TimeSpan.Zero ? 1 : 0));
        t = t.Duration();
        foreach (long part in new[] { (long)t.TotalHours, t.Minutes, t.Seconds, t.Ticks % TimeSpan.TicksPerSecond / 10 })
          output.WriteUInt64((ulong)part);
        break;
      case ColumnMetaData.Types.FieldType.Set:
        string set = (string)value;
        if (set.Length == 0)
          output.WriteRawTag(1);
        foreach (string member in set.Length == 0 ? new string[0] : set.Split(','))
          output.WriteBytes(ByteString.CopyFromUtf8(member));
        break;
    }
    output.Flush();
    return bytes.ToArray();
  }

  private void Send(ServerMessages.Types.Type type, IMessage message)
  {
    byte[] payload = message.ToByteArray();
    byte[] frame = new byte[5 + payload.Length];
    BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length + 1);
    frame[4] = (byte)type;
    payload.CopyTo(frame, 5);
    stream.Write(frame, 0, frame.Length);
  }

  private byte[] ReadFully(int count)
  {
    byte[] bytes = new byte[count];
    for (int read = 0, n; read < count; read += n)
      if ((n = stream.Read(bytes, read, count - read)) == 0)
        throw new EndOfStreamException();
    return bytes;
  }
}
