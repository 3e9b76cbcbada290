using Renci.SshNet.Messages;
using Renci.SshNet.Common;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;


namespace Renci.SshNet.Security
{
    /// <summary>
    /// Implements spki-sign-rsa and x509v3-sign-rsa authentication and host algorithm as specified in 
    /// </summary>
    /// <see href="http://tools.ietf.org/html/rfc4253#section-6.6">RFC4253</see>
    public class CertificateHostAlgorithm : HostAlgorithm
    {
        /// <summary>
        /// Gets the key data.
        /// </summary>
        public override byte[] Data
        {
            get { return default; }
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
            return default;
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
            return default;
        }
    }
}
