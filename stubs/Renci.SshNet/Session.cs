// Stand-in for the SSH library's session: instead of a network peer it plays the server's side of the key
// exchange. On the client's init it picks its own secret, computes f, the shared secret K and the exchange hash
// (RFC 4253 section 8, RFC 4419), signs the hash with its host key and raises the reply; for a group exchange
// it first answers the request with its prime and generator.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Renci.SshNet.Common;
using Renci.SshNet.Messages;
using Renci.SshNet.Messages.Transport;
using Renci.SshNet.Security;

namespace Renci.SshNet
{
  public class Session
  {
    private readonly HostAlgorithm hostKey;
    private readonly Func<byte[], HostAlgorithm> hostKeyReader;
    private KeyExchangeDhGroupExchangeRequest request;

    // keyExchange: the algorithm's name; prime: the fixed group's, or the one a group exchange is given
    public Session(string keyExchange, HostAlgorithm hostKey, Func<byte[], HostAlgorithm> hostKeyReader, BigInteger prime)
    {
      this.hostKey = hostKey;
      this.hostKeyReader = hostKeyReader;
      Prime = prime;
      ServerInitMessage = new KeyExchangeInitMessage { KeyExchangeAlgorithms = keyExchange, ServerHostKeyAlgorithms = hostKey.Name };
      ClientInitMessage = new KeyExchangeInitMessage { KeyExchangeAlgorithms = keyExchange, ServerHostKeyAlgorithms = hostKey.Name };
    }

    public string ClientVersion { get; } = "SSH-2.0-MySql.Data";
    public string ServerVersion { get; } = "SSH-2.0-StandIn";
    public KeyExchangeInitMessage ClientInitMessage { get; }
    public KeyExchangeInitMessage ServerInitMessage { get; }
    public BigInteger Prime { get; }
    public BigInteger Generator { get; } = 2;

    // what the server's side computed
    public BigInteger SharedKey { get; private set; }
    public byte[] ExchangeHash { get; private set; }

    // the next signature is sent with a changed byte
    public bool TamperSignature { get; set; }

    public event EventHandler<MessageEventArgs<KeyExchangeDhReplyMessage>> KeyExchangeDhReplyMessageReceived;
    public event EventHandler<MessageEventArgs<KeyExchangeDhGroupExchangeGroup>> KeyExchangeDhGroupExchangeGroupReceived;
    public event EventHandler<MessageEventArgs<KeyExchangeDhGroupExchangeReply>> KeyExchangeDhGroupExchangeReplyReceived;

    public HostAlgorithm CreateHostAlgorithm(byte[] data) => hostKeyReader(data);

    public void SendMessage(Message message)
    {
      switch (message)
      {
        case KeyExchangeDhGroupExchangeRequest groupRequest:
          request = groupRequest;
          KeyExchangeDhGroupExchangeGroupReceived?.Invoke(this, new MessageEventArgs<KeyExchangeDhGroupExchangeGroup>(
            new KeyExchangeDhGroupExchangeGroup { SafePrime = Prime, SubGroup = Generator }));
          break;
        case KeyExchangeDhGroupExchangeInit init:
          var reply = Reply(init.E, new KeyExchangeDhGroupExchangeReply());
          KeyExchangeDhGroupExchangeReplyReceived?.Invoke(this, new MessageEventArgs<KeyExchangeDhGroupExchangeReply>(reply));
          break;
        case KeyExchangeDhInitMessage init:
          KeyExchangeDhReplyMessageReceived?.Invoke(this, new MessageEventArgs<KeyExchangeDhReplyMessage>(Reply(init.E, new KeyExchangeDhReplyMessage())));
          break;
      }
    }

    private T Reply<T>(BigInteger e, T reply) where T : KeyExchangeDhReplyMessage
    {
      BigInteger y = BigInteger.Random(512);
      BigInteger f = BigInteger.ModPow(Generator, y, Prime);
      SharedKey = BigInteger.ModPow(e, y, Prime);
      var data = new HashData().Add(ClientVersion).Add(ServerVersion).Add(ClientInitMessage.GetBytes()).Add(ServerInitMessage.GetBytes())
        .Add(hostKey.Data);
      if (request != null)
        data.Add(request.Minimum).Add(request.Preferred).Add(request.Maximum).Add(Prime).Add(Generator);
      data.Add(e).Add(f).Add(SharedKey);
      ExchangeHash = ServerInitMessage.KeyExchangeAlgorithms.EndsWith("sha256") ? SHA256.HashData(data.GetBytes()) : SHA1.HashData(data.GetBytes());
      byte[] signature = hostKey.Sign(ExchangeHash);
      if (TamperSignature)
        signature[signature.Length - 1] ^= 1;
      reply.HostKey = hostKey.Data;
      reply.F = f;
      reply.Signature = signature;
      return reply;
    }

    // the hashed values, each in its wire form
    private class HashData : SshData
    {
      private readonly List<object> values = new List<object>();

      public HashData Add(object value)
      {
        values.Add(value);
        return this;
      }

      protected override void LoadData() => throw new NotSupportedException();

      protected override void SaveData()
      {
        foreach (object value in values)
        {
          if (value is string s) Write(s);
          else if (value is byte[] bytes) WriteBinaryString(bytes);
          else if (value is uint u) Write(u);
          else Write((BigInteger)value);
        }
      }
    }
  }
}
