/*
 * Builds the client's authentication data and packets. Create makes the plugin that answers the
 * server's greeting, and GetPlugin makes one that answers a switch request with the seed taken
 * from that request. AdjustFlags must run before CreateAuthPacket, because the full handshake
 * response writes the flags it stored. After a switch, CreateAuthPacket sends only the scrambled
 * password, and Continue then reads the server's reply.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MySql.Data.MySqlClient.Authentication
{
  /// <summary>
  /// Builds the client's answer to the server's greeting, or to its request to switch to this plugin.
  /// </summary>
  internal abstract class MySqlAuthenticationPlugin
  {
    private Driver driver;
    private MySqlStream stream;
    private ClientFlags flags;
    private bool switched;
    protected byte[] seed;
    protected string password;

    public abstract string PluginName { get; }

    protected abstract byte[] GetAuthData();

    public static MySqlAuthenticationPlugin Create(ServerStatusFlags serverStatus, Driver driver, MySqlStream stream,
      MySqlPacket packet, byte[] seed, string password)
    {
      // Whatever serverStatus and packet hold, the plugin built here is always the native password
      // one.
      return new MySqlNativePasswordPlugin { driver = driver, stream = stream, seed = seed, password = password };
    }

    // the server's switch request carries the plugin's own seed after its name
    public static MySqlAuthenticationPlugin GetPlugin(string name, Driver driver, MySqlStream stream,
      MySqlPacket packet, byte[] seed, string password)
    {
      if (name != MySqlNativePasswordPlugin.Name)
        throw new MySqlException(string.Format(Resources.AuthenticationMethodNotSupported, name));
      // At most 20 bytes of seed are taken from what remains of the packet: 21 bytes left yield
      // 20, and 8 left yield 8.
      byte[] newSeed = new byte[Math.Min(20, packet.Length - packet.Position)];
      packet.Read(newSeed, 0, newSeed.Length);
      var plugin = Create(0, driver, stream, packet, newSeed, password);
      plugin.switched = true;
      return plugin;
    }

    public ClientFlags AdjustFlags(ClientFlags flags)
    {
      // PLUGIN_AUTH is always added, and the stored flags decide the layout of the handshake
      // response built later.
      this.flags = flags | ClientFlags.PLUGIN_AUTH;
      return this.flags;
    }

    public MySqlPacket CreateAuthPacket(string authMethod)
    {
      var packet = new MySqlPacket(driver.Encoding);
      byte[] authData = GetAuthData();
      // A switch answer carries the auth data alone, with no flags, user or plugin name.
      if (switched)
      {
        packet.Write(authData);
        return packet;
      }
      packet.WriteInteger((long)flags, 4);
      packet.WriteInteger(0xffffff, 4);  // max packet size
      packet.WriteByte(45);  // utf8mb4
      packet.Write(new byte[23]);
      packet.WriteString(driver.Settings.UserID ?? "");
      packet.WriteByte((byte)authData.Length);
      packet.Write(authData);
      if ((flags & ClientFlags.CONNECT_WITH_DB) != 0)
        packet.WriteString(driver.Settings.InitialCatalog);
      // With no method given, the packet names this plugin's own name.
      packet.WriteString(authMethod ?? PluginName);
      return packet;
    }

    // after a switch the server's verdict is still to be read; an error packet throws
    public void Continue()
    {
      if (switched)
        stream.ReadPacket();
    }
  }

  internal class MySqlNativePasswordPlugin : MySqlAuthenticationPlugin
  {
    public const string Name = "mysql_native_password";

    public override string PluginName => Name;

    // SHA1(password) XOR SHA1(seed + SHA1(SHA1(password)))
    protected override byte[] GetAuthData()
    {
      // An empty or null password sends empty auth data, which the handshake writes as length 0.
      if (string.IsNullOrEmpty(password))
        return new byte[0];
      byte[] first = SHA1.HashData(Encoding.UTF8.GetBytes(password));
      byte[] input = new byte[40];
      // The seed must hold at least 20 bytes, because Array.Copy throws on a shorter one.
      Array.Copy(seed, input, 20);
      Array.Copy(SHA1.HashData(first), 0, input, 20, 20);
      byte[] result = SHA1.HashData(input);
      for (int i = 0; i < result.Length; i++)
        result[i] ^= first[i];
      return result;
    }
  }
}
