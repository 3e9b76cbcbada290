using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Xunit;

namespace MySql.Data.Tests
{
  public class SshTests
  {
    private const string Name = "x509v3-sign-rsa";

    // a self-signed RSA certificate (DER) and its private key (PEM)
    private static (byte[] certificate, string key) Certificate()
    {
      using RSA rsa = RSA.Create(2048);
      var request = new CertificateRequest("CN=host", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
      return (certificate.RawData, rsa.ExportRSAPrivateKeyPem());
    }

    private static readonly (byte[] certificate, string key) Host = Certificate();

    [Fact]
    public void KeyExchangesAgreeWithTheServer()
    {
      var hostKey = new CertificateHostAlgorithm(Name, Host.certificate, Host.key);
      BigInteger group14 = new KeyExchangeDiffieHellmanGroup14Sha1().GroupPrime;
      foreach (KeyExchangeDiffieHellman exchange in new KeyExchangeDiffieHellman[] { new KeyExchangeDiffieHellmanGroup1Sha1(),
        new KeyExchangeDiffieHellmanGroup14Sha1(), new KeyExchangeDiffieHellmanGroupExchangeSha1(), new KeyExchangeDiffieHellmanGroupExchangeSha256() })
      {
        BigInteger prime = exchange is KeyExchangeDiffieHellmanGroupSha1 fixedGroup ? fixedGroup.GroupPrime : group14;
        foreach (bool tamper in new[] { false, true })
        {
          var session = new Session(exchange.Name, hostKey, data => new CertificateHostAlgorithm(Name, data), prime) { TamperSignature = tamper };
          exchange.Start(session, session.ServerInitMessage);
          if (tamper)
          {
            Assert.Throws<SshConnectionException>(() => exchange.Finish());
            continue;
          }
          exchange.Finish();
          Assert.Equal(session.SharedKey, exchange.SharedKey);
          Assert.Equal(session.ExchangeHash, exchange.ExchangeHash);
          Assert.Equal(exchange.Name.EndsWith("sha256") ? 32 : 20, exchange.ExchangeHash.Length);
        }
      }
    }

    [Fact]
    public void CertificateHostAlgorithmSignsAndVerifies()
    {
      var signer = new CertificateHostAlgorithm(Name, Host.certificate, Host.key);
      var verifier = new CertificateHostAlgorithm(Name, signer.Data);
      byte[] data = { 1, 2, 3 };
      byte[] signature = signer.Sign(data);
      Assert.True(verifier.VerifySignature(data, signature));
      Assert.False(verifier.VerifySignature(new byte[] { 1, 2, 4 }, signature));
      signature[signature.Length - 1] ^= 1;
      Assert.False(verifier.VerifySignature(data, signature));
      Assert.False(verifier.VerifySignature(data, new byte[] { 0, 0, 0, 9, 1 }));
    }
  }
}
