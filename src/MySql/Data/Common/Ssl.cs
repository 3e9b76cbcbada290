/*
 * Upgrades an open connection stream to TLS for the MySQL client. StartSSL wraps the caller's
 * stream in an SslStream, gathers client certificates from a file or a Windows certificate store,
 * and picks a protocol from a cache keyed by connection string and shared by every instance. After
 * a failed handshake, the next attempt with the same string moves from TLS 1.2 to TLS 1.1. A
 * callback judges the server certificate: it can trust a CA file named in SslCa and then applies
 * the rules of the configured SslMode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MySql.Data.MySqlClient;

namespace MySql.Data.Common
{
  internal class Ssl
  {
    private MySqlConnectionStringBuilder settings;
    private bool verifyServer;

    /// <summary>
    /// Protocols are tried in this order, and ProtocolIndexMapping stores an index into this array.
    /// </summary>
    private static SslProtocols[] SupportedProtocols = new SslProtocols[] { SslProtocols.Tls12, SslProtocols.Tls11 };
    /// <summary>
    /// Maps a connection string to the protocol whose last handshake succeeded. All access takes
    /// MappingLock because both dictionaries are static and shared across connections.
    /// </summary>
    private static Dictionary<string, SslProtocols> ProtocolsMapping = new Dictionary<string, System.Security.Authentication.SslProtocols>();
    private static Dictionary<string, int> ProtocolIndexMapping = new Dictionary<string, int>();
    private static object MappingLock = new object();

    public Ssl(MySqlConnectionStringBuilder settings)
    {
      this.settings = settings;
      // Only VerifyCA and VerifyFull make ServerCheckValidation reject a server certificate that
      // has policy errors.
      this.verifyServer = settings.SslMode == MySqlSslMode.VerifyCA || settings.SslMode == MySqlSslMode.VerifyFull;
    }

    public Ssl(string server, MySqlSslMode sslMode, string certificateFile,
      MySqlCertificateStoreLocation certificateStoreLocation, string certificatePassword, string certificateThumbprint,
      string sslCa, string sslCert, string sslKey)
    {
      // Builds the same state as the other constructor by copying the separate values into a fresh
      // settings object.
      this.settings = new MySqlConnectionStringBuilder();
      this.settings.Server = server;
      this.settings.SslMode = sslMode;
      this.settings.CertificateFile = certificateFile;
      this.settings.CertificateStoreLocation = certificateStoreLocation;
      this.settings.CertificatePassword = certificatePassword;
      this.settings.CertificateThumbprint = certificateThumbprint;
      this.settings.SslCa = sslCa;
      this.settings.SslCert = sslCert;
      this.settings.SslKey = sslKey;
      this.verifyServer = sslMode == MySqlSslMode.VerifyCA || sslMode == MySqlSslMode.VerifyFull;
    }

    /// <summary>
    /// A certificate file takes precedence over the store. With no file and no store location the
    /// collection is empty, so no client certificate is offered.
    /// </summary>
    private X509CertificateCollection GetClientCertificates()
    {
      X509CertificateCollection x509CertificateCollection = new X509CertificateCollection();

      if (this.settings.CertificateFile != null)
      {
        X509Certificate2 clientCertificate = new X509Certificate2(
          this.ResolvePath(this.settings.CertificateFile, true), this.settings.CertificatePassword);
        x509CertificateCollection.Add(clientCertificate);
        return x509CertificateCollection;
      }

      if (this.settings.CertificateStoreLocation == MySqlCertificateStoreLocation.None)
      {
        return x509CertificateCollection;
      }

      // Any location other than CurrentUser opens the LocalMachine personal store.
      StoreLocation location = this.settings.CertificateStoreLocation == MySqlCertificateStoreLocation.CurrentUser
        ? StoreLocation.CurrentUser
        : StoreLocation.LocalMachine;
      X509Store store = new X509Store(StoreName.My, location);
      store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
      try
      {
        if (this.settings.CertificateThumbprint == null)
        {
          // Without a thumbprint, every certificate in the store is offered.
          x509CertificateCollection.AddRange(store.Certificates);
          return x509CertificateCollection;
        }

        // The last argument restricts matches to certificates that pass validation, so a
        // thumbprint naming an invalid certificate is reported as not found.
        X509Certificate2Collection x509Certificate2Collection = store.Certificates.Find(
          X509FindType.FindByThumbprint, this.settings.CertificateThumbprint, true);
        if (x509Certificate2Collection.Count == 0)
        {
          throw new MySqlException(string.Format("Certificate with Thumbprint '{0}' not found.",
            this.settings.CertificateThumbprint));
        }
        x509CertificateCollection.AddRange(x509Certificate2Collection);
        return x509CertificateCollection;
      }
      finally
      {
        // Runs on every return and also when the not-found exception is thrown.
        store.Close();
      }
    }

    public MySqlStream StartSSL(ref Stream baseStream, Encoding encoding, string connectionString)
    {
      SslStream sslStream = new SslStream(baseStream, false, this.ServerCheckValidation, null);
      // This call sits outside the try below, so certificate loading errors propagate as thrown
      // instead of being wrapped as an SSL connection error.
      X509CertificateCollection clientCertificates = this.GetClientCertificates();

      // A null connection string is keyed the same way as an empty one.
      string key = connectionString ?? string.Empty;
      SslProtocols sslProtocol;
      int protocolIndex = 0;
      lock (MappingLock)
      {
        // A remembered success wins; otherwise the stored retry index is used, starting at 0.
        // Example: the first call for a string tries Tls12, and if that fails the index becomes 1,
        // so the next call tries Tls11.
        if (!ProtocolsMapping.TryGetValue(key, out sslProtocol))
        {
          if (!ProtocolIndexMapping.TryGetValue(key, out protocolIndex))
          {
            protocolIndex = 0;
          }
          sslProtocol = SupportedProtocols[protocolIndex];
        }
      }

      try
      {
        sslStream.AuthenticateAsClient(this.settings.Server, clientCertificates, sslProtocol, false);
        lock (MappingLock)
        {
          // Remembered so that later connections with this string skip the index lookup.
          ProtocolsMapping[key] = sslProtocol;
        }
      }
      catch (Exception exception)
      {
        lock (MappingLock)
        {
          // Forgetting the success lets the index path run next time. At the last protocol the
          // index is not advanced, so repeated failures keep retrying Tls11.
          ProtocolsMapping.Remove(key);
          if (protocolIndex + 1 < SupportedProtocols.Length)
          {
            ProtocolIndexMapping[key] = protocolIndex + 1;
          }
        }
        throw new MySqlException("SSL Connection error.", exception);
      }

      // The caller's stream reference now points at the TLS stream, so later reads and writes go
      // through it.
      baseStream = sslStream;
      MySqlStream stream = new MySqlStream(sslStream, encoding, false);
      // Packet sequence numbering continues at 2 on the TLS stream rather than starting over.
      stream.SequenceByte = 2;
      return stream;
    }

    private bool ServerCheckValidation(object sender, X509Certificate certificate,
      X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      // a server certificate issued by the CA that SslCa names is trusted
      if (this.settings.SslCa != null && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
      {
        // Rebuilds the chain with the SslCa certificate as its only trusted root and with
        // revocation checking off. If that build succeeds, the chain error is cleared and only
        // other errors remain.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(this.ResolvePath(this.settings.SslCa, true)));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (chain.Build(new X509Certificate2(certificate)))
        {
          sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
        }
      }
      if (sslPolicyErrors == SslPolicyErrors.None)
      {
        return true;
      }
      // Modes other than VerifyCA and VerifyFull accept the certificate whatever errors remain.
      if (!this.verifyServer)
      {
        return true;
      }
      // VerifyCA tolerates a host name mismatch, but only when it is the sole remaining error;
      // VerifyFull rejects it.
      if (this.settings.SslMode == MySqlSslMode.VerifyCA &&
          sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Null passes through, and any other path becomes absolute, resolved against the process's
    /// current directory.
    /// </summary>
    private string ResolvePath(string path, bool isFile)
    {
      if (path == null)
      {
        return null;
      }
      return Path.GetFullPath(path);
    }
  }
}
