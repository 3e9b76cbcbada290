using Renci.SshNet.Messages;
using Renci.SshNet.Common;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;


namespace Renci.SshNet.Security
{
    /// <summary>
    /// Implements spki-sign-rsa and x509v3-sign-rsa authentication and host algorithm as specified in 
    /// </summary>
    /// <see href="http://tools.ietf.org/html/rfc4253#section-6.6">RFC4253</see>
    public class CertificateHostAlgorithm : HostAlgorithm
    {
        private readonly byte[] _certificate;
        private readonly AsymmetricKeyParameter _publicKey;
        private readonly AsymmetricKeyParameter _privateKey;

        /// <summary>
        /// From the certificate (DER) and, to sign, its RSA private key in PEM.
        /// </summary>
        public CertificateHostAlgorithm(string name, byte[] certificate, string privateKeyPem = null)
            : base(name)
        {
            _certificate = certificate;
            _publicKey = new X509CertificateParser().ReadCertificate(certificate).GetPublicKey();
            if (privateKeyPem != null)
            {
                object key = new PemReader(new System.IO.StringReader(privateKeyPem)).ReadObject();
                _privateKey = key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter)key;
            }
        }

        /// <summary>
        /// Gets the key data.
        /// </summary>
        public override byte[] Data
        {
            get { return _certificate; }
        }

        /// <summary>
        /// Signs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>
        /// Signed data.
        /// </returns>
        public override byte[] Sign(byte[] data)
        {
            // The result is the SSH signature blob: the algorithm name as a string, followed by
            // the signature bytes as a string.
            var signer = new RsaDigestSigner(new Sha1Digest());
            signer.Init(true, _privateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return new SignatureBlob { AlgorithmName = Name, Signature = signer.GenerateSignature() }.GetBytes();
        }

        /// <summary>
        /// Verifies the signature.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="signature">The signature.</param>
        /// <returns>
        ///   <c>true</c> if signature is valid; otherwise <c>false</c>.
        /// </returns>
        public override bool VerifySignature(byte[] data, byte[] signature)
        {
            // The signature arrives in that same name-plus-bytes layout and has to be unpacked
            // before the bytes are checked.
            var blob = new SignatureBlob();
            try
            {
                blob.Load(signature);
            }
            catch (SshException)
            {
                return false;
            }
            var signer = new RsaDigestSigner(new Sha1Digest());
            signer.Init(false, _publicKey);
            signer.BlockUpdate(data, 0, data.Length);
            return blob.AlgorithmName == Name && signer.VerifySignature(blob.Signature);
        }

        private class SignatureBlob : SshData
        {
            public string AlgorithmName { get; set; }

            public byte[] Signature { get; set; }

            protected override void LoadData()
            {
                AlgorithmName = ReadString();
                Signature = ReadBinary();
            }

            protected override void SaveData()
            {
                Write(AlgorithmName);
                WriteBinaryString(Signature);
            }
        }
    }
}
