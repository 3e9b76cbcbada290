using System;
using MySql.Data.Common;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// The server's greeting (protocol 10): version, connection id, capabilities, status and scramble seed.
  /// </summary>
  internal class HandshakeData
  {
    public DBVersion Version { get; private set; }
    public uint ConnectionId { get; private set; }
    public ClientFlags ServerCapabilities { get; private set; }
    public int ServerStatusFlags { get; private set; }
    public byte[] Seed { get; private set; }
    public string AuthenticationPlugin { get; private set; }

    public static HandshakeData Parse(MySqlPacket packet)
    {
      var data = new HandshakeData();
      packet.ReadByte();
      data.Version = DBVersion.Parse(packet.ReadString());
      data.ConnectionId = (uint)packet.ReadInteger(4);
      byte[] seed = new byte[20];
      packet.Read(seed, 0, 8);
      packet.ReadByte();
      ulong capabilities = (ulong)packet.ReadInteger(2);
      packet.ReadByte();  // character set
      data.ServerStatusFlags = packet.ReadInteger(2);
      data.ServerCapabilities = (ClientFlags)(capabilities | (ulong)packet.ReadInteger(2) << 16);
      int seedLength = packet.ReadByte();
      packet.Position += 10;
      // the rest of the seed, at least 13 bytes with its closing zero
      int rest = Math.Max(13, seedLength - 8);
      packet.Read(seed, 8, 12);
      packet.Position += rest - 12;
      data.Seed = seed;
      if ((data.ServerCapabilities & ClientFlags.PLUGIN_AUTH) != 0)
        data.AuthenticationPlugin = packet.ReadString();
      return data;
    }
  }

  /// <summary>
  /// The server's OK packet: rows affected, last insert id, status and warnings.
  /// </summary>
  internal class OkPacket
  {
    public ulong AffectedRows { get; private set; }
    public ulong LastInsertId { get; private set; }
    public ServerStatusFlags ServerStatusFlags { get; private set; }
    public int WarningCount { get; private set; }

    public static OkPacket Parse(MySqlPacket packet)
    {
      packet.ReadByte();
      return new OkPacket
      {
        AffectedRows = (ulong)packet.ReadFieldLength(),
        LastInsertId = (ulong)packet.ReadFieldLength(),
        ServerStatusFlags = (ServerStatusFlags)packet.ReadInteger(2),
        WarningCount = packet.ReadInteger(2)
      };
    }
  }
}
