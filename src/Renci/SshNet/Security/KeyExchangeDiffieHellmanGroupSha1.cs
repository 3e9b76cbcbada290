using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;

namespace Renci.SshNet.Security
{
    /// <summary>
    /// Implements diffie-hellman-group1-sha1 and diffie-hellman-group14-sha1 key exchange algorithm as defined in
    /// </summary>
    /// <remarks>
    /// <para>Implements diffie-hellman-group1-sha1 key exchange algorithm as described in <seealso href="http://tools.ietf.org/html/rfc4253#section-8">Key Exchange Method Using SHA-1 and Diffie-Hellman</seealso></para>
    /// <para>Implements diffie-hellman-group14-sha1 as described in <seealso href="http://tools.ietf.org/html/rfc4253#section-8">Key Exchange Method Using SHA-1 and Diffie-Hellman</seealso> and <seealso href="http://tools.ietf.org/html/rfc4419#section-4">Additional Diffie-Hellman Key Exchange Mechanisms</seealso></para>
    /// </remarks>
    internal abstract class KeyExchangeDiffieHellmanGroupSha1 : KeyExchangeDiffieHellman
    {
        /// <summary>
        /// Gets the size, in bits, of the hash code.
        /// </summary>
        protected override int HashSize {
            // SHA-1 yields a 160-bit (20-byte) digest, so the exchange hash for group1 and group14
            // has this size.
            get { return 160; }
        }

        /// <summary>
        /// Calculates the exchange hash.
        /// </summary>
        /// <returns>
        /// The exchange hash.
        /// </returns>
        protected override byte[] CalculateHash()
        {
// The hash covers, in this order: client version, server version, client KEXINIT payload, server
// KEXINIT payload, host key, e, f and K. Any change to the order or encoding makes the server's
// signature over the hash fail to verify.
            var hashData = new ExchangeHashData
            {
                ClientVersion = Session.ClientVersion,
                ServerVersion = Session.ServerVersion,
                ClientPayload = _clientPayload,
                ServerPayload = _serverPayload,
                HostKey = _hostKey,
                ClientExchangeValue = _clientExchangeValue,
                ServerExchangeValue = _serverExchangeValue,
                SharedKey = SharedKey,
            };
            return Hash(hashData.GetBytes());
        }

        protected override byte[] Hash(byte[] hashData)
        {
            return System.Security.Cryptography.SHA1.HashData(hashData);
        }
        /// <summary>
        /// Gets the group prime value.
        /// </summary>
        /// <value>
        /// The prime.
        /// </value>
        public abstract BigInteger GroupPrime { get; }

        /// <summary>
        /// Starts the key exchange algorithm using the specified session and <see cref="KeyExchangeInitMessage"/>.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="message">The <see cref="KeyExchangeInitMessage"/> to start the key exchange with</param>
        public override void Start(Session session, KeyExchangeInitMessage message)
        {
            base.Start(session, message);
            _prime = GroupPrime;
            _group = 2;
            session.KeyExchangeDhReplyMessageReceived += Session_KeyExchangeDhReplyMessageReceived;
            PopulateClientExchangeValue();
            session.SendMessage(new KeyExchangeDhInitMessage(_clientExchangeValue));
        }

        /// <summary>
        /// Finishes the key exchange algorithm.
        /// </summary>
        /// <remarks>
        /// Waits until the key exchange is completed (partially or fully) after it was started, or the specified timeout expires.
        /// </remarks>
        public override void Finish()
        {
            Session.KeyExchangeDhReplyMessageReceived -= Session_KeyExchangeDhReplyMessageReceived;
            if (!ValidateExchangeHash())
                throw new SshConnectionException("Key exchange negotiation failed.");
        }

        #region Session message handlers

        /// <summary>
        /// Called when <see cref="KeyExchangeDhReplyMessage"/> message is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MessageEventArgs{KeyExchangeDhReplyMessage}"/> instance containing the event data.</param>
        private void Session_KeyExchangeDhReplyMessageReceived(object sender, MessageEventArgs<KeyExchangeDhReplyMessage> e)
        {
            Session.KeyExchangeDhReplyMessageReceived -= Session_KeyExchangeDhReplyMessageReceived;
            HandleServerDhReply(e.Message.HostKey, e.Message.F, e.Message.Signature);
        }
        #endregion

        /// <summary>
        /// Holds the values that make up the exchange hash.
        /// </summary>
        private class ExchangeHashData : SshData
        {
            /// <summary>
            /// Property order is not hash order, because the client version is hashed before the
            /// server version. Both are the identification lines without the trailing CR LF.
            /// </summary>
            public string ServerVersion { private get; set; }

            public string ClientVersion { private get; set; }

            /// <summary>
            /// This is the KEXINIT payload exactly as sent or received, starting with the message
            /// number. Re-encoding it would change the hash.
            /// </summary>
            public byte[] ClientPayload { get; set; }

            public byte[] ServerPayload { get; set; }

            /// <summary>
            /// This is the host key blob as the server sent it, not a parsed or re-encoded form.
            /// </summary>
            public byte[] HostKey { get; set; }

            /// <summary>
            /// e, f and K are hashed as mpint: a length-prefixed two's-complement value, with a
            /// zero byte added when the top bit is set. For example, 0x80 becomes 00 00 00 02 00
            /// 80.
            /// </summary>
            public BigInteger ClientExchangeValue { private get; set; }

            public BigInteger ServerExchangeValue { private get; set; }

            public BigInteger SharedKey { private get; set; }

            // each string and binary string has a 4-byte length; an mpint may gain a leading zero
            protected override int BufferCapacity
            {
                get
                {
                    return base.BufferCapacity + 4 + ClientVersion.Length + 4 + ServerVersion.Length + 4 + ClientPayload.Length +
                        4 + ServerPayload.Length + 4 + HostKey.Length + 5 + ClientExchangeValue.ToByteArray().Length +
                        5 + ServerExchangeValue.ToByteArray().Length + 5 + SharedKey.ToByteArray().Length;
                }
            }

            protected override void LoadData()
            {
                ClientVersion = ReadString();
                ServerVersion = ReadString();
                ClientPayload = ReadBinary();
                ServerPayload = ReadBinary();
                HostKey = ReadBinary();
                ClientExchangeValue = ReadBigInt();
                ServerExchangeValue = ReadBigInt();
                SharedKey = ReadBigInt();
            }

            protected override void SaveData()
            {
                Write(ClientVersion);
                Write(ServerVersion);
                WriteBinaryString(ClientPayload);
                WriteBinaryString(ServerPayload);
                WriteBinaryString(HostKey);
                Write(ClientExchangeValue);
                Write(ServerExchangeValue);
                Write(SharedKey);
            }
        }
    }
}
