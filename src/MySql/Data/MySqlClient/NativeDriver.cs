using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using MySql.Data.Common;
using MySql.Data.MySqlClient.Authentication;

namespace MySql.Data.MySqlClient
{
  // This class implements all communication with the MySql server.  
  internal class NativeDriver : IDriver
  {
    private DBVersion version;
    private int warnings;
    protected byte[] encryptionSeed;
    protected ServerStatusFlags serverStatus;
    protected MySqlStream stream;

    protected System.IO.Stream baseStream;

    private System.Collections.BitArray nullMap;
    private MySqlPacket packet;

    private ClientFlags flags;
    private ClientFlags serverCaps;
    private Driver owner;
    private int threadId;

    MySqlAuthenticationPlugin authPlugin;

    public NativeDriver(Driver owner)
    {
      this.owner = owner;
    }

    public ClientFlags Flags => flags;

    public int ThreadId => threadId;

    public DBVersion Version => version;

    public ServerStatusFlags ServerStatus => serverStatus;

    public int WarningCount => warnings;

    public MySqlPacket Packet => packet;

    internal MySqlConnectionStringBuilder Settings => owner.Settings;

    internal Encoding Encoding => owner.Encoding;

    private void HandleException(MySqlException ex)
    {
      // Only fatal errors mark the connection closed; all others are rethrown with the state
      // unchanged.
      if (ex.IsFatal)
        owner.SetConnectionState(ConnectionState.Closed);
    }

    internal void SendPacket(MySqlPacket p)
    {
      try
      {
        stream.SendPacket(p);
      }
      catch (MySqlException ex)
      {
        HandleException(ex);
        throw;
      }
    }

    internal void SendEmptyPacket()
    {
      SendPacket(new MySqlPacket(Encoding));
    }

    internal MySqlPacket ReadPacket()
    {
      try
      {
        return stream.ReadPacket();
      }
      catch (MySqlException ex)
      {
        HandleException(ex);
        throw;
      }
    }

    internal void ReadOk(bool read)
    {
      try
      {
        if (read)
          packet = stream.ReadPacket();

        var ok = OkPacket.Parse(packet);
        warnings = ok.WarningCount;
        // A statement without an insert id leaves the last one in place instead of clearing it.
        if (ok.LastInsertId > 0)
          owner.lastInsertId = (long)ok.LastInsertId;
      }
      catch (MySqlException ex)
      {
        HandleException(ex);
        throw;
      }
    }

    public void SetDatabase(string dbName)
    {
      MySqlPacket p = new MySqlPacket(Encoding);
      p.WriteByte(0x02);
      p.WriteStringNoNull(dbName);

      // now write this to the network
      stream.SequenceByte = 0;
      SendPacket(p);

      // Read in the next packet to confirm
      ReadPacket();
    }

    public void Configure()
    {
      authPlugin = MySqlAuthenticationPlugin.Create(serverStatus, owner, stream, packet, encryptionSeed, Settings.PasswordOption);
    }

    public void Open()
    {
      // if we are re-using an old connection, then close the stream but don't set our
      // internal reference to it to null.
      if (stream != null)
        stream.Close();

      NativeStream nativeStream = new NativeStream();
      nativeStream.Open(owner.Settings, false);
      baseStream = nativeStream;

      stream = new MySqlStream(owner.Encoding);
      stream.Open(baseStream);

      // read off the welcome packet and parse out it's values
      packet = stream.ReadPacket();

      var handshake = HandshakeData.Parse(packet);
      version = handshake.Version;
      encryptionSeed = handshake.Seed;

      // Only servers newer than 5.0 send this extra byte; 5.0 and older go straight to the thread
      // id.
      if (version.Major > 5 || (version.Major == 5 && version.Minor > 0))
        packet.ReadByte();  // advance the byte for that stmt prepare byte budget thing

      threadId = (int)handshake.ConnectionId;
      serverStatus = (ServerStatusFlags)handshake.ServerStatusFlags;
      serverCaps = handshake.ServerCapabilities;

      if (!string.IsNullOrEmpty(handshake.AuthenticationPlugin))
        owner.PluginAuthenticationName = handshake.AuthenticationPlugin;
    }

    private void SetConnectionFlags(ClientFlags newFlags) => flags |= newFlags;

    public void Authenticate(string authMethod, bool reset)
    {
      nullMap = new System.Collections.BitArray(BitConverter.GetBytes((uint)serverStatus));
      nullMap[1] = false;

      ClientFlags connectionFlags = ClientFlags.LONG_PASSWORD // Set our long password flag.  We know that .NET can handle them
        | ClientFlags.PROTOCOL_41                             // this is MySql 4.1 and higher... don't support the older stuff
        | ClientFlags.LONG_FLAG                               // Standard long column flags.  The old ones are useless even if we wanted to use them... which we don't.
        | ClientFlags.TRANSACTIONS                            // We know about transactions
        | ClientFlags.SECURE_CONNECTION                       // We can handle the newer password hashing.
        | ClientFlags.MULTI_RESULTS                           // Support multiple resultsets
        | ClientFlags.MULTI_STATEMENTS;

      if (reset)
      {
        MySqlPacket resetPacket = owner.CreateAuthResetPacket();
        SendPacket(resetPacket);
        MySqlPacket resetResponse = ReadPacket();
        var resetMarker = (AuthenticationMarker)resetResponse.PeekByte();
        if (resetMarker != AuthenticationMarker.FURTHER_DATA && resetMarker != AuthenticationMarker.OK)
          return;
      }

      if ((serverStatus & ServerStatusFlags.AnonymousUser) == 0)
        SetConnectionFlags(ClientFlags.CONNECT_WITH_DB);

      // if we are using compression, then we set that
      if ((owner.Settings.UseCompression && (serverCaps & ClientFlags.COMPRESS) != 0))
        connectionFlags |= ClientFlags.COMPRESS;

      // if we have been given an initial catalog, check to see if the server is capable
      // of handling it.
      if ((owner.Settings.InitialCatalog.Length > 0))
        connectionFlags |= ClientFlags.CONNECT_WITH_DB;

      // Need to set the AllowLoadLocalInfile flag?
      if (owner.Settings.AllowLoadLocalInfile)
        connectionFlags |= ClientFlags.LOCAL_FILES;

      if (owner.Settings.InteractiveSession)
        connectionFlags |= ClientFlags.INTERACTIVE;

      // Without FOUND_ROWS the server reports rows changed instead of rows matched.
      if (owner.Settings.UseAffectedRows)
        connectionFlags &= ~ClientFlags.FOUND_ROWS;
      else
        connectionFlags |= ClientFlags.FOUND_ROWS;

      MySqlAuthenticationPlugin plugin = MySqlAuthenticationPlugin.Create(serverStatus, owner, stream, packet, encryptionSeed, Settings.PasswordOption);

      // allow our plugin to change our default connection flags
      connectionFlags = plugin.AdjustFlags(connectionFlags);

      // TLS starts after a short request: the auth packet's fixed part (flags, packet size, character set)
      if (Settings.SslMode != MySqlSslMode.None && (serverCaps & ClientFlags.SSL) != 0)
      {
        connectionFlags = plugin.AdjustFlags(connectionFlags | ClientFlags.SSL);
        MySqlPacket sslRequest = plugin.CreateAuthPacket(authMethod);
        sslRequest.Truncate(32);
        SendPacket(sslRequest);
        stream = new Ssl(Settings).StartSSL(ref baseStream, Encoding, Settings.ConnectionString);
      }
      else if (Settings.SslMode > MySqlSslMode.Preferred)
        throw new MySqlException(Resources.NoServerSSLSupport);
      SetConnectionFlags(connectionFlags);

      MySqlPacket authPacket = plugin.CreateAuthPacket(authMethod);
      SendPacket(authPacket);

      packet = ReadPacket();
      var marker = (AuthenticationMarker)packet.ReadByte();
      switch (marker)
      {
        case AuthenticationMarker.OK:
          // we are good, do nothing.
          break;
        // The server asked for another plugin: its name comes next in the packet and a fresh auth
        // packet is sent through that plugin.
        case AuthenticationMarker.FURTHER_DATA:
          owner.PluginAuthenticationName = packet.ReadString();
          plugin = MySqlAuthenticationPlugin.GetPlugin(owner.PluginAuthenticationName, owner, stream, packet, encryptionSeed, Settings.PasswordOption);
          SendPacket(plugin.CreateAuthPacket(authMethod));
          break;
        default:
          throw new MySqlException(Resources.UnknownAuthResponse);
      }

      plugin.Continue();

      // compression starts once authentication is over
      if ((serverCaps & ClientFlags.COMPRESS) != 0 && (owner.Settings.UseCompression))
        stream.EnableCompression(version);
    }

    public void Reset()
    {
      try
      {
        // Each command starts a new packet sequence at 0.
        stream.SequenceByte = 0;

        packet.Truncate(0);
        packet.WriteByte(0x1f);
        SendPacket(packet);
        // Read and discard the OK packet result.
        ReadPacket();
      }
      catch
      {
        // if this failed, throw connection unusable
        throw new MySqlException(Resources.ResetConnectionFailed);
      }
    }

    public void SendQuery(MySqlPacket queryPacket)
    {
      // Send execute query command
      stream.SequenceByte = 0;
      SendPacket(queryPacket);
    }

    public void Close(bool isOpen)
    {
      // only send the quit packet if the stream is open
      if (isOpen)
      {
        try
        {
          packet.Truncate(0);
          packet.WriteByte(0x01);
          stream.SequenceByte = 0;
          SendPacket(packet);
        }
        catch (Exception ex)
        {
          // A failed quit is only logged; the finally block still closes and drops the stream.
          MySqlTrace.LogError(threadId, ex.Message);
        }
        finally
        {
          // now close down the socket itself
          stream.Close();
          stream = null;
        }
      }
    }

    // Return true when the server answers
    // Return false when connection is closed or broken
    public bool Ping()
    {
      try
      {
        stream.SequenceByte = 0;

        MySqlPacket packet = new MySqlPacket(Encoding);
        packet.Truncate(0);
        // ping command is 1 byte (plus packet header)
        packet.WriteByte(0x0e);

        stream.SendPacket(packet);

        // Any exception, from sending or reading, is reported as false.
        ReadPacket();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    // Retrieve the number of rows affected from the last query
    // and the last insert id if there was one
    //
    // returns the number of warnings of the last statement
    //
    public int GetResult(ref int affectedRow, ref long insertedId)
    {
      MySqlPacket packet;
      try
      {
        packet = stream.ReadPacket();
      }
      catch (MySqlException ex)
      {
        HandleException(ex);
        throw;
      }
      // Any first byte but 0 throws.
      if (packet.ReadByte() != 0)
        throw new MySqlException(Resources.FetchReadingRows);

      // Length-encoded counts above int.MaxValue are truncated by the cast.
      affectedRow = (int)packet.ReadFieldLength();
      insertedId = packet.ReadFieldLength();
      serverStatus = (ServerStatusFlags)packet.ReadInteger(2);           // server status

      return packet.ReadInteger(2);           // warnings
    }

    // Reads a result's header: its column count, or 0 for an OK packet, whose counts are returned.
    public int ReadResult(ref ulong affectedRows, ref long lastInsertId)
    {
      packet = ReadPacket();
      if (packet.PeekByte() != 0)
        return (int)packet.ReadFieldLength();
      var ok = OkPacket.Parse(packet);
      affectedRows = ok.AffectedRows;
      lastInsertId = (long)ok.LastInsertId;
      warnings = ok.WarningCount;
      serverStatus = ok.ServerStatusFlags;
      return 0;
    }

    private void EnsureReplaceStatement(string sql)
    {
      // A null sql throws; the match is a case-insensitive prefix, so "replace into t" passes.
      if (sql == null ? false : sql.StartsWith("REPLACE", StringComparison.OrdinalIgnoreCase))
        return;
      throw new MySqlException(Resources.UnableToEnableMultiQueries);
    }

    private void ReadNullMap(int fieldCount)
    {
      // binary rows start with a header byte and a bit map of the null columns
      packet.ReadByte();
      // Two bits come before the first column's bit, so the bitmap needs (fieldCount + 9) / 8
      // bytes; for 7 columns that is 9 bits, so 16 / 8 = 2 bytes.
      byte[] bits = new byte[(fieldCount + 9) / 8];
      packet.Read(bits, 0, bits.Length);
      nullMap = new System.Collections.BitArray(bits);
    }

    // Read the value of one column of the current row.
    public MySql.Data.Types.IMySqlValue ReadColumnValue(int index, MySqlField field, MySql.Data.Types.IMySqlValue valObject)
    {
      try
      {
        long length = -1;
        bool isNull;
        // Binary rows keep column bits shifted by two. In text rows a length of -1 marks NULL,
        // while in binary rows length stays -1 and nullness comes only from the bitmap.
        if (nullMap != null)
          isNull = nullMap[index + 2];
        else
        {
          length = packet.ReadFieldLength();
          isNull = length == -1;
        }
        return valObject.ReadValue(packet, length, isNull);
      }

      catch (Exception ex)
      {
        throw new MySqlException("Error occurred reading column '" + field.ColumnName +
            "' .  Error is '" + ex + "'", ex);
      }
    }

    public void SkipColumnValue(MySql.Data.Types.IMySqlValue valObject)
    {
      int len = (int)packet.ReadFieldLength();
      packet.Position += len;
    }

    // Get the columns for the active result set.
    public void GetColumnsData(MySqlField[] columns)
    {
      for (int i = 0; i < columns.Length; i++)
      {
        // One packet per column definition, then an EOF packet closes the block.
        packet = stream.ReadPacket();
        columns[i] = MySqlField.Read(packet, owner);
        SetFieldMaxLength(columns[i]);
      }

      ReadEOF();
    }

    private void SetFieldMaxLength(MySqlField field)
    {
      if (field.CharacterSetIndex == -1) return;

      if (field.CharacterSetIndex == 33 || field.CharacterSetIndex == 83)
      {
        field.MaxLength = 1;
        return;
      }

      // since the db server does not report the maximum number of 
      // chars for a column, we have to approximate it by
      // using the maximum number of bytes required for a character.
      // exception is LONGTEXT, which reports max length as 0xffffffff. There is nothing
      // we can do about it.
      if (field.Type == MySqlDbType.LongText)
      {
        field.MaxLength = UInt32.MaxValue;
        return;
      }

      // Integer division floors; a ColumnLength of 300 gives 100 on servers below 6 and 75 from 6
      // upward.
      int bytesPerChar = (version.Major < 6) ? 3 : 4;
      field.MaxLength = field.ColumnLength / bytesPerChar;
    }

    private void ReadPrepareResponse(MySqlPacket response)
    {
      response.ReadByte();
      int statementId = response.ReadInteger(4);
      int numCols = response.ReadInteger(2);
      int numParams = response.ReadInteger(2);
      response.ReadByte();  // filler [00]
      warnings = response.ReadInteger(2);

      if (0 < numParams)
        GetColumnsData(new MySqlField[numParams]);

      if (0 < numCols)
        GetColumnsData(new MySqlField[numCols]);
    }

    // Execute the already prepared statement using the given parameter values.
    // This method assumes that <see cref="PrepareStatement"/> has already been called.
    public void ExecuteStatement(MySqlPacket packetToExecute)
    {
      ClearFetchedRow();
      stream.SequenceByte = 0;
      SendPacket(packetToExecute);
    }

    private void ReadEOF()
    {
      // read the EOF marker that closes a block of column definitions
      // there is no info in this EOF packet so we just read it
      ReadPacket();
    }

    private void ClearFetchedRow()
    {
      // forget the null map of the row fetched last
      nullMap = null;
    }

    public int PrepareStatement(string sql, ref MySqlField[] parameters)
    {
      MySqlPacket q = new MySqlPacket(owner.Encoding);
      q.WriteByte(0x16);
      q.WriteStringNoNull(sql);
      stream.SequenceByte = 0;
      SendPacket(q);

      // Reply layout: status byte, 4-byte id, 2-byte column count, 2-byte parameter count, filler,
      // 2-byte warnings.
      MySqlPacket p = ReadPacket();
      p.ReadByte();
      int statementId = p.ReadInteger(4);
      int numCols = p.ReadInteger(2);
      int numParams = p.ReadInteger(2);
      p.ReadByte();  // filler [00]
      warnings = p.ReadInteger(2);
      // Stays null when the statement has no parameters.
      parameters = null;

      if (0 < numParams)
      {
        parameters = new MySqlField[numParams];
        GetColumnsData(parameters);
      }

      // Column definitions are read and dropped only to keep the stream in step for the next
      // command.
      if (0 < numCols)
        GetColumnsData(new MySqlField[numCols]);

      return statementId;
    }

    public bool FetchDataRow(int statementId, int columns)
    {
      packet = ReadPacket();
      if (packet.IsLastPacket)
      {
        // the EOF packet's status tells whether more result sets follow
        packet.ReadByte();
        warnings = packet.ReadInteger(2);
        serverStatus = (ServerStatusFlags)packet.ReadInteger(2);
        return false;
      }

      nullMap = null;
      // A positive statement id means a binary row with a null bitmap; with 0 the null map stays
      // null and values are read with length prefixes.
      if (statementId > 0)
        ReadNullMap(columns);
      return true;
    }

    public void CloseStatement(int statementId)
    {
      packet.Truncate(0);
      packet.WriteByte(25);
      packet.WriteInt32(statementId);
      // No reply is read after this command.
      stream.SequenceByte = 0;
      stream.SendPacket(packet);
    }

    public void ResetTimeout(int timeout)
    {
      // Nothing is sent when either timeout is 0 or the server is older than 5.
      if (timeout == 0 ||
          owner.Settings.DefaultCommandTimeout == 0 ||
          version.Major < 5) return;

      try
      {
        // A timeout of -1 means use the default; a default of 30 gives 30000 ms. Values above
        // 2147483 seconds overflow the int.
        int milliseconds = timeout == -1 ?
            Settings.DefaultCommandTimeout * 1000 : timeout * 1000;
        packet.Truncate(5);
        packet.WriteByte(27);
        packet.WriteByte(2);
        packet.WriteInt32(milliseconds);

        SendPacket(packet);
        packet = ReadPacket();
        serverStatus = (ServerStatusFlags)packet.PeekByte();
      }
      catch (Exception)
      {
      }
    }

    internal void SetConnectAttrs()
    {
      // set our connection attributes
      var attrs = new System.Collections.Generic.Dictionary<string, string>();
      var getAttributes = new[]
      {
                    new {Key = "_client_name", Value = "MySql Connector/NET"},
                    new {Key = "_client_version", Value = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false).OfType<AssemblyFileVersionAttribute>().FirstOrDefault().Version },
                    new {Key = "_runtime_version", Value = Environment.Version.ToString()},
                    new {Key = "_client_license", Value = "GPL"},
                    new {Key = "_runtime_vendor", Value = "#17"},
                    new {Key = "os", Value = Environment.OSVersion.ToString()},
                    new {Key = "platform", Value = Environment.OSVersion.Platform.ToString()}
      };

      foreach (var a in getAttributes)
      {
        attrs.Add(a.Key, a.Value);
      }

      byte[] programName = Encoding.UTF8.GetBytes("program_name");
      List<byte> allValues = new List<byte>();
      foreach (var pair in attrs)
      {
        byte[] keyAttrs = Encoding.UTF8.GetBytes(pair.Key);
        byte[] valAttrs = Encoding.UTF8.GetBytes(pair.Value);

        if (keyAttrs.Length > 0 && valAttrs.Length > 0)
        {
          // Each key and value gets a single length byte, so a length above 255 wraps in the cast;
          // "os" becomes 0x02 'o' 's'. Pairs with an empty key or value are left out.
          allValues.Add((byte)keyAttrs.Length);
          allValues.AddRange(keyAttrs);
          allValues.Add((byte)valAttrs.Length);
          allValues.AddRange(valAttrs);
        }
      }

      // add database client name
      allValues.Add((byte)programName.Length);
      allValues.AddRange(programName);

      // add whatever is the name of this program
      string process = "";
      byte[] processValue;
      try
      {
        // Reading the main module can throw, so a fixed name is used instead.
        process = Process.GetCurrentProcess().MainModule.ModuleName;
      }
      catch (Exception)
      {
        process = "Connector/NET";
      }
      processValue = Encoding.UTF8.GetBytes(process);
      allValues.Add((byte)processValue.Length);
      allValues.AddRange(processValue);

      // Always true here since program_name is added unconditionally.
      if (allValues.Count > 0)
      {
        MySqlPacket p = new MySqlPacket(Encoding);
        p.WriteByte(0x0c);

        p.WriteInt32(allValues.Count);
        p.Write(allValues.ToArray());
        SendPacket(p);

        MySqlPacket packet = stream.ReadPacket();
        if (packet.PeekByte() == 0xFF)
        {
          packet.ReadByte();
          int errorCode = packet.ReadInteger(2);
          // Skips the one-byte '#' marker and the five-character SQL state.
          packet.Position += 6;  // sql state marker and sql state
          string msg = packet.ReadString();
          throw new MySqlException(msg, errorCode);
        }
      }
    }
  }
}
