using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;


namespace Renci.SshNet.Security
{
    /// <summary>
    /// Implements diffie-hellman-group-exchange-sha1 and diffie-hellman-group-exchange-sha256 key exchange algorithms as defined in
    /// </summary>
    /// <see href="http://tools.ietf.org/html/rfc4419">RFC4419</see> <seealso href="http://tools.ietf.org/html/rfc4253#section-8">RFC4253</seealso>
    internal abstract class KeyExchangeDiffieHellmanGroupExchangeShaBase : KeyExchangeDiffieHellman
    {
        // the group sizes, in bits, asked for
        private const uint MinimumGroupSize = 1024, PreferredGroupSize = 2048, MaximumGroupSize = 8192;

        /// <summary>
        /// Calculates the exchange hash.
        /// </summary>
        /// <returns>
        /// The exchange hash.
        /// </returns>
        protected override byte[] CalculateHash()
        {
// The exchange hash here differs from the fixed-group methods. After the host key it must also
// cover the requested minimum, preferred and maximum group sizes, then the prime and generator the
// server sent, then e, f and K. Client and server have to hash exactly the same bytes in the same
// order, or the server's signature over the hash will not verify.
            var hashData = new ExchangeHashData
            {
                Values = new object[]
                {
                    Session.ClientVersion, Session.ServerVersion, _clientPayload, _serverPayload, _hostKey,
                    MinimumGroupSize, PreferredGroupSize, MaximumGroupSize, _prime, _group,
                    _clientExchangeValue, _serverExchangeValue, SharedKey,
                },
            };
            return Hash(hashData.GetBytes());
        }

        /// <summary>
        /// Starts the key exchange algorithm using the specified session and <see cref="KeyExchangeInitMessage"/>.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="message">The <see cref="KeyExchangeInitMessage"/> to start the key exchange with</param>
        public override void Start(Session session, KeyExchangeInitMessage message)
        {
            base.Start(session, message);
            session.KeyExchangeDhGroupExchangeGroupReceived += Session_KeyExchangeDhGroupExchangeGroupReceived;
            session.SendMessage(new KeyExchangeDhGroupExchangeRequest
            {
                Minimum = MinimumGroupSize,
                Preferred = PreferredGroupSize,
                Maximum = MaximumGroupSize,
            });
        }

        /// <summary>
        /// Finishes the key exchange algorithm.
        /// </summary>
        /// <remarks>
        /// Waits until the key exchange is completed (partially or fully) after it was started, or the specified timeout expires.
        /// </remarks>
        public override void Finish()
        {
            Session.KeyExchangeDhGroupExchangeGroupReceived -= Session_KeyExchangeDhGroupExchangeGroupReceived;
            Session.KeyExchangeDhGroupExchangeReplyReceived -= Session_KeyExchangeDhGroupExchangeReplyReceived;
            if (!ValidateExchangeHash())
                throw new SshConnectionException("Key exchange negotiation failed.");
        }

        #region Session message handlers

        /// <summary>
        /// Called when <see cref="KeyExchangeDhGroupExchangeGroup"/> message is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MessageEventArgs{KeyExchangeDhGroupExchangeGroup}"/> instance containing the event data.</param>
        private void Session_KeyExchangeDhGroupExchangeGroupReceived(object sender, MessageEventArgs<KeyExchangeDhGroupExchangeGroup> e)
        {
            Session.KeyExchangeDhGroupExchangeGroupReceived -= Session_KeyExchangeDhGroupExchangeGroupReceived;
            _prime = e.Message.SafePrime;
            _group = e.Message.SubGroup;
            Session.KeyExchangeDhGroupExchangeReplyReceived += Session_KeyExchangeDhGroupExchangeReplyReceived;
            PopulateClientExchangeValue();
            Session.SendMessage(new KeyExchangeDhGroupExchangeInit(_clientExchangeValue));
        }

        /// <summary>
        /// Called when <see cref="KeyExchangeDhGroupExchangeReply"/> message is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MessageEventArgs{KeyExchangeDhGroupExchangeReply}"/> instance containing the event data.</param>
        private void Session_KeyExchangeDhGroupExchangeReplyReceived(object sender, MessageEventArgs<KeyExchangeDhGroupExchangeReply> e)
        {
            Session.KeyExchangeDhGroupExchangeReplyReceived -= Session_KeyExchangeDhGroupExchangeReplyReceived;
            HandleServerDhReply(e.Message.HostKey, e.Message.F, e.Message.Signature);
        }
        #endregion

        /// <summary>
        /// The hashed values in order: strings, binary strings, the group sizes as uint32 and the numbers as mpint.
        /// </summary>
        private class ExchangeHashData : SshData
        {
            public object[] Values { get; set; }

            protected override void LoadData()
            {
                throw new System.NotSupportedException();
            }

            protected override void SaveData()
            {
                foreach (object value in Values)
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
