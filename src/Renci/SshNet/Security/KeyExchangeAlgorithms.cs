using System;
using System.Security.Cryptography;
using Renci.SshNet.Common;

namespace Renci.SshNet.Security
{
    /// <summary>
    /// diffie-hellman-group1-sha1: the 1024-bit prime of RFC 2409 section 6.2, generator 2.
    /// </summary>
    internal class KeyExchangeDiffieHellmanGroup1Sha1 : KeyExchangeDiffieHellmanGroupSha1
    {
        private static readonly BigInteger Prime = new BigInteger(Convert.FromHexString(
            "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF"));

        /// <summary>
        /// This name is matched against the algorithm names the other side offers, so it must stay
        /// exactly as it is.
        /// </summary>
        public override string Name => "diffie-hellman-group1-sha1";

        /// <summary>
        /// The algorithm name fixes the group, so neither side chooses a prime.
        /// </summary>
        public override BigInteger GroupPrime => Prime;
    }

    /// <summary>
    /// diffie-hellman-group14-sha1: the 2048-bit prime of RFC 3526 section 3, generator 2.
    /// </summary>
    internal class KeyExchangeDiffieHellmanGroup14Sha1 : KeyExchangeDiffieHellmanGroupSha1
    {
        private static readonly BigInteger Prime = new BigInteger(Convert.FromHexString(
            "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
            "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
            "15728E5A8AACAA68FFFFFFFFFFFFFFFF"));

        public override string Name => "diffie-hellman-group14-sha1";

        public override BigInteger GroupPrime => Prime;
    }

    internal class KeyExchangeDiffieHellmanGroupExchangeSha1 : KeyExchangeDiffieHellmanGroupExchangeShaBase
    {
        public override string Name => "diffie-hellman-group-exchange-sha1";

        /// <summary>
        /// This is the size in bits of the hash below: SHA-1 gives 160 bits, or 20 bytes.
        /// </summary>
        protected override int HashSize => 160;

        protected override byte[] Hash(byte[] hashData) => SHA1.HashData(hashData);
    }

    internal class KeyExchangeDiffieHellmanGroupExchangeSha256 : KeyExchangeDiffieHellmanGroupExchangeShaBase
    {
        public override string Name => "diffie-hellman-group-exchange-sha256";

        /// <summary>
        /// SHA-256 gives 256 bits, or 32 bytes.
        /// </summary>
        protected override int HashSize => 256;

        protected override byte[] Hash(byte[] hashData) => SHA256.HashData(hashData);
    }
}
