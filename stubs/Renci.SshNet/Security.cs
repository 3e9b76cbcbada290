// Stand-in for the SSH library's algorithm bases (Renci.SshNet.Security): the key exchange, the Diffie-Hellman
// exchange's shared steps, and the host key algorithm.
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;

namespace Renci.SshNet.Security
{
  public abstract class KeyExchange : Algorithm
  {
    protected Session Session { get; private set; }

    public byte[] ExchangeHash { get; protected set; }

    public BigInteger SharedKey { get; protected set; }

    // message: the server's KEXINIT
    public virtual void Start(Session session, KeyExchangeInitMessage message)
    {
      Session = session;
    }

    // raises SshConnectionException when the exchange cannot be trusted
    public abstract void Finish();

    protected abstract byte[] CalculateHash();

    protected abstract byte[] Hash(byte[] hashData);
  }

  public abstract class KeyExchangeDiffieHellman : KeyExchange
  {
    protected BigInteger _prime, _group, _clientExchangeValue, _serverExchangeValue, _privateExponent;
    protected byte[] _clientPayload, _serverPayload, _hostKey, _signature;

    protected abstract int HashSize { get; }

    public override void Start(Session session, KeyExchangeInitMessage message)
    {
      base.Start(session, message);
      _clientPayload = session.ClientInitMessage.GetBytes();
      _serverPayload = message.GetBytes();
    }

    // a secret x and e = g^x mod p
    protected void PopulateClientExchangeValue()
    {
      _privateExponent = BigInteger.Random(HashSize * 2);
      _clientExchangeValue = BigInteger.ModPow(_group, _privateExponent, _prime);
    }

    // the server's f gives K = f^x mod p, then the exchange hash
    protected void HandleServerDhReply(byte[] hostKey, BigInteger serverExchangeValue, byte[] signature)
    {
      _hostKey = hostKey;
      _serverExchangeValue = serverExchangeValue;
      _signature = signature;
      SharedKey = BigInteger.ModPow(serverExchangeValue, _privateExponent, _prime);
      ExchangeHash = CalculateHash();
    }

    // the host key the server sent verifies its signature of the exchange hash
    protected bool ValidateExchangeHash() =>
      ExchangeHash != null && Session.CreateHostAlgorithm(_hostKey).VerifySignature(ExchangeHash, _signature);
  }

  public abstract class HostAlgorithm : Algorithm
  {
    protected HostAlgorithm(string name)
    {
      Name = name;
    }

    public override string Name { get; }

    // the host key as sent in the key exchange
    public abstract byte[] Data { get; }

    public abstract byte[] Sign(byte[] data);

    public abstract bool VerifySignature(byte[] data, byte[] signature);
  }
}
