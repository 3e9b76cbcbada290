using MySqlX.Common;
using MySqlX.Data;
using MySqlX.Sessions;
using MySqlX.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.XDevAPI
{
    /// <summary>
    /// Allows to maintain a pool of sessions to be re-used on demand.
    /// </summary>
    public partial class Client : IDisposable
    {
        private string _connectionString;
        private ConnectionOptions _connectionOptions;
        private List<Session> _allSessions;
        private ConcurrentQueue<Session> _idleSessions;
        private int _waitingCount = 0; // amount of threads waiting for a free session
        private AutoResetEvent _sessionIdleEvent; // used to notify those threads
        private Timer _poolCleaningTimer;
        private bool _firstPooledSessionCreated, _poolInitialized;

        class NonPooledSession : BaseSession
        {
        }

        internal class ConnectionOptions
        {
            internal class PoolingStruct
            {
                public bool Enabled { get; set; }
                public int MaxSize { get; set; }
                public int MaxIdleTime { get; set; }
                public int QueueTimeout { get; set; }
            }

            public PoolingStruct Pooling { get; set; }

            /// <summary>
            /// Only the pooling settings take part in equality, and both instances need Pooling
            /// set.
            /// </summary>
            public override bool Equals(object obj)
            {
                var co = obj as ConnectionOptions;
                if (co == null)
                    return false;
                return this.Pooling.Enabled == co.Pooling.Enabled &&
                    this.Pooling.MaxIdleTime == co.Pooling.MaxIdleTime &&
                    this.Pooling.MaxSize == co.Pooling.MaxSize &&
                    this.Pooling.QueueTimeout == co.Pooling.QueueTimeout;
            }

            public override int GetHashCode()
            {
                // A constant hash keeps any two instances that Equals treats as equal hashing
                // alike.
                return 0;
            }
        }

        internal Client(object connectionString, object connectionOptions)
        {
            _connectionString = connectionString.ToString();
            _connectionOptions = ParseConnectionOptions(connectionOptions);

            _allSessions = new List<Session>();
            _idleSessions = new ConcurrentQueue<Session>();
            _sessionIdleEvent = new AutoResetEvent(false);
        }

        // This method is only to check pooling using an existing harness and sample. 
        // It should not be used.
        private void StartSessions(object state)
        {
            var sessions = (List<Session>)state;
            foreach (var s in sessions)
                _idleSessions.Enqueue(s);
        }

        /// <summary>
        /// Returns a fresh non-pooled session when pooling is off. Otherwise it reuses an idle
        /// session, creates one while the pool is below MaxSize, or waits up to QueueTimeout
        /// seconds for one to be released.
        /// </summary>
        public Session GetSession()
        {
            // if pooling is not enabled return non pooled session
            if (!_connectionOptions.Pooling.Enabled)
                return GetNonPooledSession();

            lock (_allSessions)
            {
                if (!_poolInitialized)
                {
                    // A blank connection string is rejected here, before any session is created.
                    if (string.IsNullOrWhiteSpace(_connectionString))
                        throw new ArgumentException("Connection data is incomplete.");

                    _poolInitialized = false;
                }

            }

            var retry = false;
            do
            {
                // check for idle sessions
                if (!_idleSessions.TryDequeue(out Session session))
                {
                    // Counts every session this pool has created, whether idle or handed out,
                    // against MaxSize; the count and the creation hold the lock together.
                    int totalWithPending;
                    lock (_allSessions)
                    {
                        totalWithPending = CountActiveSessions();
                        if (totalWithPending < _connectionOptions.Pooling.MaxSize)
                        {
                            // returning new session
                            session = CreatePooledSession();
                            if (session != null)
                            {
                                return session;
                            }
                            // There's an exception that was thrown. 
                            // We need to retry to get a session.
                            retry = true;
                            continue;
                        }
                    }

                    if (totalWithPending >= _connectionOptions.Pooling.MaxSize)
                    {
                        // max limit reached
                        // wait until a session is available for the remaining time
                        Interlocked.Increment(ref _waitingCount);
                        // QueueTimeout is in seconds and WaitOne takes milliseconds, so 5 becomes
                        // 5000.
                        var timeToWait = _connectionOptions.Pooling.QueueTimeout * 1000;
                        // event with AutoResetEvent.
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        while (timeToWait > 0)
                        {
                            // wait until there's a session in the queue or we can create a new one
                            if (!_sessionIdleEvent.WaitOne(timeToWait))
                            {
                                timeToWait = 0;
                                break; // reached timeout
                            }

                            // A signal means a session was released, so take it from the queue. A
                            // waiter also creates the pool's first session itself if none has been
                            // created yet.
                            if (_idleSessions.TryDequeue(out session) || (!_firstPooledSessionCreated && (session = CreatePooledSession()) != null))
                                break;

                            // One thread could have been awake and taken the session.
                            // Update the spent time and wait again if timeout has not been reached.
                            var elapsedTime = (int)sw.ElapsedMilliseconds;
                            // Recomputed from the full timeout rather than subtracted per wait.
                            // With QueueTimeout 5 and 1200 ms spent, the next wait is 3800 ms.
                            timeToWait = _connectionOptions.Pooling.QueueTimeout * 1000 - elapsedTime;
                        }
                        sw.Stop();

                        Interlocked.Decrement(ref _waitingCount);
                        // true if no thread waiting for the session
                        var oneSessionOnlyIsAwaiting = (_waitingCount == 0 && _sessionIdleEvent.WaitOne(0));

                        // A closed session that was obtained is discarded and a new one is tried
                        // in its place; a wait that ran out ends in the timeout below.
                        if (session != null && session.InternalClosed)
                        {

                            Session newSession;
                            session = DiscardSession(session);
                            if ((newSession = CreatePooledSession()) != null)
                            {
                                if (oneSessionOnlyIsAwaiting)
                                    _sessionIdleEvent.Set();

                                session = newSession;
                            }

                        }

                        if (session != null)
                            return session;

                        // if timeout has been reached we throw exception
                        retry = false;
                        // Only an exhausted wait raises the timeout. Otherwise the loop starts
                        // again from the idle queue.
                        if (timeToWait <= 0)
                        {
                            throw new TimeoutException("Connection timeout.");
                        }
                        retry = true;
                    }
                }
                else
                {
                    // in this point seems everything is ok, so checking the session.
                    if (!CheckSession(session))
                    {
                        DiscardSession(session);
                        retry = true;
                        continue;
                    }

                    //If the idle time is greater than 0, the client check the session.
                    if (_connectionOptions.Pooling.MaxIdleTime > 0)
                    {
                        // Uses the connection's own IdleTimeout, and only while the pool's
                        // MaxIdleTime is positive. With IdleTimeout 30000 and 31 s since
                        // LastActive, the session is dropped and another is sought.
                        if (session.InternalConnection.IdleTimeout > 0 &&
                          (DateTime.Now - session.InternalConnection.LastActive).TotalMilliseconds > session.InternalConnection.IdleTimeout)
                        {
                            // session exceeds allowed idle time
                            DiscardSession(session);
                            retry = true;
                            continue;
                        }
                    }
                    // A reused session is reset before it is handed out again.
                    session.Reset();
                    return session;
                }
            } while (retry);
            return null;
        }

        /**
         * Creates a non pooled session.
         * @return a new non pooled session.
         **/
        private Session GetNonPooledSession()
        {
            return new Session(_connectionString);
        }

        /// <summary>
        /// Rethrows a construction failure with one level of InnerException unwrapped, so callers
        /// see the underlying error.
        /// </summary>
        private Session CreatePooledSession()
        {
            Session session;

            try
            {
                session = new Session(_connectionString);
                session.Client = this;
                // Once set, waiters stop creating sessions themselves and rely on released ones.
                _firstPooledSessionCreated = true;
            }
            catch (Exception ex)
            {
                throw ex.InnerException == null ? ex : ex.InnerException;
             }

            lock (_allSessions)
            {
                // Every pooled session is recorded under the _allSessions lock so Close can reach
                // it.
                _allSessions.Add(session);
            }

            return session;
        }


        /// <summary>
        /// Returns a session to the idle queue. A session without a connection, or one already idle,
        /// is not requeued. AutoResetEvent wakes a single waiting thread, and only when one is waiting.
        /// </summary>
        internal void ReleaseSession(BaseSession session)
        {
            if (session.InternalConnection == null || _idleSessions.Contains((Session)session))
                return;

            _idleSessions.Enqueue((Session)session);

            if (_waitingCount > 0)
                _sessionIdleEvent.Set();
        }

        /// <summary>
        /// Closes all active connections.
        /// </summary>
        public void Close()
        {
            // Closes every session this client created, idle or handed out. The idle queue is left
            // null, so the client is not reused after this.
            lock (_allSessions)
            {
                // stop timer
                _poolCleaningTimer?.Dispose();

                foreach (var s in _allSessions)
                    s.Close(false);
                _allSessions.Clear();
#pragma warning disable CS0728 // Possibly incorrect assignment to local which is the argument to a using or lock statement
                _idleSessions = null;
#pragma warning restore CS0728 // Possibly incorrect assignment to local which is the argument to a using or lock statement
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Accepts either a string or a dictionary. In the string form, everything after the first
        /// '?' is client options separated by '&amp;'. For example, "a?x=1&amp;y=2" gives data "a"
        /// and options "x=1&amp;y=2". Any other type raises ArgumentException.
        /// </summary>
        internal static ConnectionOptions ParseConnectionOptions(object connectionOptions)
        {
            if (connectionOptions is string)
            {
                var data = (string)connectionOptions;
                var options = string.Empty;
                var pos = data.IndexOf('?');
                if (pos > -1)
                {
                    options = data.Substring(pos + 1);
                    data = data.Substring(0, pos);
                }

                var result = Session.ParseConnectionString(data);

                if (!string.IsNullOrEmpty(options))
                    result = ParseClientOptions(options, "&", result);

                return result;
            }
            else if (connectionOptions is Dictionary<string, object>)
            {
                return ParseClientOptions((Dictionary<string, object>)connectionOptions);
            }
            else
                throw new ArgumentException("Wrong connection options type.");
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
