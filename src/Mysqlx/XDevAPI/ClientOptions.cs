/*
 * Parses client options from a dictionary, a separated key=value string or JSON into
 * ConnectionOptions, starting from defaults with pooling on and at most 25 sessions. Every group
 * name must be pooling, ignoring case, and every option one of the four pooling settings; any
 * other name throws ArgumentException, and values the bool or int parsers reject throw from those
 * parsers. The session bookkeeping locks on _allSessions to count and remove sessions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MySqlX.XDevAPI
{
    /// <summary>
    /// The client's options (pooling: enabled, maxSize, maxIdleTime, queueTimeout) and the count of its sessions.
    /// </summary>
    public partial class Client
    {
        // null when pooling is off
        internal ConnectionOptions.PoolingStruct PoolingOptions => _connectionOptions.Pooling.Enabled ? _connectionOptions.Pooling : null;

        internal static ConnectionOptions DefaultOptions() =>
            new ConnectionOptions { Pooling = new ConnectionOptions.PoolingStruct { Enabled = true, MaxSize = 25 } };

        internal static ConnectionOptions ParseClientOptions(Dictionary<string, object> options)
        {
            var result = DefaultOptions();
            // A group whose value is not a dictionary gets an empty one, so its name is still
            // checked but it sets nothing.
            foreach (var group in options)
                foreach (var option in GroupOptions(group.Key, group.Value as Dictionary<string, object>))
                    SetPoolingOption(result.Pooling, option.Key, Convert.ToString(option.Value));
            return result;
        }

        // pairs such as pooling.maxSize=2
        internal static ConnectionOptions ParseClientOptions(string options, string separator, ConnectionOptions result)
        {
            // With separator ";", "pooling.maxSize=2;pooling.enabled=false" gives two pairs; the
            // first splits into pooling and maxSize and sets MaxSize to 2.
            foreach (string pair in options.Split(separator, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split('=', 2);
                string[] name = keyValue[0].Split('.', 2);
                // Called only to check the group name; its result is not used.
                GroupOptions(name[0], null);
                // A key with no dot gives an empty option name, which no case matches.
                SetPoolingOption(result.Pooling, name.Length > 1 ? name[1] : "", keyValue.Length > 1 ? keyValue[1] : "");
            }
            return result;
        }

        // JSON text, as { "pooling": { "maxSize": 2 } }
        internal static ConnectionOptions ParseJson(string json)
        {
            var result = DefaultOptions();
            // Empty or blank text leaves the defaults.
            if (string.IsNullOrWhiteSpace(json))
                return result;
            using (JsonDocument document = JsonDocument.Parse(json))
                foreach (JsonProperty group in document.RootElement.EnumerateObject())
                {
                    GroupOptions(group.Name, null);
                    foreach (JsonProperty option in group.Value.EnumerateObject())
                        SetPoolingOption(result.Pooling, option.Name, option.Value.ToString());
                }
            return result;
        }

        private static Dictionary<string, object> GroupOptions(string group, Dictionary<string, object> options)
        {
            if (!string.Equals(group, "pooling", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Unknown client option: " + group);
            return options ?? new Dictionary<string, object>();
        }

        private static void SetPoolingOption(ConnectionOptions.PoolingStruct pooling, string name, string value)
        {
            // Option names match ignoring case, so MaxSize and maxsize are the same.
            switch (name.ToLowerInvariant())
            {
                case "enabled": pooling.Enabled = bool.Parse(value); break;
                case "maxsize": pooling.MaxSize = int.Parse(value); break;
                case "maxidletime": pooling.MaxIdleTime = int.Parse(value); break;
                case "queuetimeout": pooling.QueueTimeout = int.Parse(value); break;
                default: throw new ArgumentException("Unknown pooling option: " + name);
            }
        }

        private int CountActiveSessions()
        {
            lock (_allSessions)
                return _allSessions.Count;
        }

        private bool CheckSession(Session session) => !session.InternalClosed;

        // closes the session and forgets it; gives null for the caller's variable
        private Session DiscardSession(Session session)
        {
            // A null session returns null without touching the set.
            if (session == null)
                return null;
            lock (_allSessions)
                _allSessions.Remove(session);
            // The session is closed after the lock is released.
            session.Close(false);
            return null;
        }
    }
}
