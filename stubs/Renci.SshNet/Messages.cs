// Stand-in for the SSH library's key-exchange messages (Renci.SshNet.Messages and .Transport): each writes its
// message number, then its fields.
using Renci.SshNet.Common;

namespace Renci.SshNet.Messages
{
  public abstract class Message : SshData
  {
    public abstract byte MessageNumber { get; }

    // messages are only sent here
    protected override void LoadData() => throw new System.NotSupportedException();

    protected override void SaveData()
    {
      Write(MessageNumber);
      SaveFields();
    }

    protected abstract void SaveFields();
  }
}

namespace Renci.SshNet.Messages.Transport
{
  // SSH_MSG_KEXINIT: a cookie and the algorithms offered
  public class KeyExchangeInitMessage : Message
  {
    public override byte MessageNumber => 20;
    public byte[] Cookie { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
    public string KeyExchangeAlgorithms { get; set; } = "";
    public string ServerHostKeyAlgorithms { get; set; } = "";

    protected override void SaveFields()
    {
      foreach (byte b in Cookie)
        Write(b);
      Write(KeyExchangeAlgorithms);
      Write(ServerHostKeyAlgorithms);
    }
  }

  // the client's exchange value e, for a fixed group (30) or after a group exchange (32)
  public class KeyExchangeDhInitMessage : Message
  {
    public KeyExchangeDhInitMessage(BigInteger e, byte number = 30)
    {
      E = e;
      MessageNumber = number;
    }

    public override byte MessageNumber { get; }
    public BigInteger E { get; private set; }
    protected override void SaveFields() => Write(E);
  }

  public class KeyExchangeDhGroupExchangeInit : KeyExchangeDhInitMessage
  {
    public KeyExchangeDhGroupExchangeInit(BigInteger e) : base(e, 32) { }
  }

  // the server's host key, exchange value f and signature of the exchange hash
  public class KeyExchangeDhReplyMessage : Message
  {
    public override byte MessageNumber => 31;
    public byte[] HostKey { get; set; }
    public BigInteger F { get; set; }
    public byte[] Signature { get; set; }

    protected override void SaveFields()
    {
      WriteBinaryString(HostKey);
      Write(F);
      WriteBinaryString(Signature);
    }
  }

  public class KeyExchangeDhGroupExchangeReply : KeyExchangeDhReplyMessage
  {
    public override byte MessageNumber => 33;
  }

  // the group sizes, in bits, the client accepts
  public class KeyExchangeDhGroupExchangeRequest : Message
  {
    public override byte MessageNumber => 34;
    public uint Minimum { get; set; }
    public uint Preferred { get; set; }
    public uint Maximum { get; set; }

    protected override void SaveFields()
    {
      Write(Minimum);
      Write(Preferred);
      Write(Maximum);
    }
  }

  // the prime and generator the server chose
  public class KeyExchangeDhGroupExchangeGroup : Message
  {
    public override byte MessageNumber => 31;
    public BigInteger SafePrime { get; set; }
    public BigInteger SubGroup { get; set; }

    protected override void SaveFields()
    {
      Write(SafePrime);
      Write(SubGroup);
    }
  }
}
