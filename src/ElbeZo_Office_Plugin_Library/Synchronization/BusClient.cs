/*
 * Keeps one SignalR hub connection and routes its events. Connect builds the connection with long
 * polling and wires the ValuesUpdated, state, reconnect and close handlers, and once Start
 * succeeds it joins every remembered job group. JoinGroup and SendValues call the hub only while
 * connected, and failures of hub calls are published rather than thrown. The fields _jobs,
 * _connection, _stopRequested and _wasConnected are read and written under _lock, while hub calls
 * run outside it. Subclasses override ValuesUpdated, ValuesSent and ConnectionStateInfo to react
 * to traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>
    /// The real-time connection to the server's hub ValuesHub. A job's group is "ClientHash:jobId", where ClientHash
    /// stands for the server, so every client of that server working on the job shares the group. Joined groups are
    /// remembered and joined again after every (re)connection. Nothing here throws when the server is unreachable.
    /// </summary>
    public class BusClient
    {
        /// <summary>
        /// Job ids joined so far. Being a set, a job joined twice is kept once, and ids are never
        /// removed here.
        /// </summary>
        private readonly HashSet<string> _jobs = new HashSet<string>();
        private readonly object _lock = new object();
        /// <summary>
        /// Handlers compare their own connection with this one, so events from a replaced
        /// connection are ignored.
        /// </summary>
        private HubConnection _connection;
        /// <summary>
        /// Set by GoOffline and cleared by Connect; OnClosed uses it to tell a requested stop from
        /// a dropped connection.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// True once the current connection has reached Connected. A connection that never came up
        /// asks for no reconnect when it closes.
        /// </summary>
        private bool _wasConnected;

        protected IHubProxy HubProxy { get; private set; }

        protected string ClientHash { get; private set; }

        public bool IsConnected => _connection?.State == ConnectionState.Connected;

        /// <summary>Starts the connection (long polling) unless one is running.</summary>
        public void Connect()
        {
            lock (_lock)
            {
                _stopRequested = false;
                // A connection that is Connecting, Connected or Reconnecting is left alone, so
                // repeated calls never start a second one.
                if (_connection != null && _connection.State != ConnectionState.Disconnected)
                    return;
                _connection?.Dispose();
                var url = Settings.ServerUrl;
                // The first 4 bytes of SHA-1 over the lowercased URL, as 8 hex characters: bytes
                // 1a 2b 3c 4d give "1a2b3c4d". URLs that differ only in case share a hash.
                using (var sha = SHA1.Create())
                    ClientHash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(url.ToLowerInvariant())).Take(4).Select(b => b.ToString("x2")));
                var connection = new HubConnection(url);
                HubProxy = connection.CreateHubProxy("ValuesHub");
                HubProxy.On<UpdateValueData>("ValuesUpdated", data => OnValuesUpdated(data));
                // Each handler captures its own connection, so an earlier connection's events can
                // be told apart from the current one's.
                connection.StateChanged += change => OnStateChanged(connection, change.NewState);
                connection.Reconnected += () => JoinGroups();
                connection.Closed += () => OnClosed(connection);
                _connection = connection;
                _wasConnected = false;
                // Start runs asynchronously, so Connect returns before the connection is up. A
                // failed start is only logged, and OnClosed then skips the reconnect because
                // _wasConnected stays false.
                connection.Start(new LongPollingTransport()).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                        VPLogger.Debug("Real-time connection to " + url + " failed: " + t.Exception?.GetBaseException().Message);
                    else
                        JoinGroups();
                });
            }
        }

        public void JoinGroup(string jobId)
        {
            lock (_lock)
                _jobs.Add(jobId);
            // While disconnected the id is only remembered; JoinGroups adds it after the next
            // start or reconnect.
            if (IsConnected)
                Invoke("JoinGroup", ClientHash + ":" + jobId);
        }

        public void SendValues(string jobId, string table, string keyValue, string fieldName, string friendlyName, string dataType, string value,
            string source = "Excel")
        {
            // Values sent while disconnected are dropped, not queued.
            if (!IsConnected)
                return;
            ValuesSent(true);
            // The continuation runs whether the call succeeded or failed, so every
            // ValuesSent(true) is followed by ValuesSent(false).
            Invoke("SendValues", new UpdateValueData
            {
                JobId = ClientHash + ":" + jobId, TableName = table, KeyValue = keyValue, FieldName = fieldName, FriendlyName = friendlyName,
                DataType = dataType, Value = value, Source = source
            }).ContinueWith(t => ValuesSent(false));
        }

        /// <summary>Stops the connection until Connect is called again.</summary>
        public void GoOffline()
        {
            HubConnection connection;
            lock (_lock)
            {
                _stopRequested = true;
                connection = _connection;
            }
            // Stop runs outside the lock. The close it raises finds _stopRequested set, so it asks
            // for no reconnect.
            connection?.Stop();
        }

        public void ForceCloseConnection()
        {
            // Stopping first marks the stop as requested. Disposing and clearing the connection
            // afterwards makes the next Connect build a new one.
            GoOffline();
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }

        /// <summary>A value another client of the job's group sent: kept in the local database.</summary>
        public virtual void ValuesUpdated(UpdateValueData data)
        {
            BackgroundUpdate.StoreReceived(data);
        }

        /// <summary>Called with true when values go to the hub and with false when the hub has taken them.</summary>
        public virtual void ValuesSent(bool waiting)
        {
            VPLogger.Debug(waiting ? "Sending values" : "Values sent");
        }

        public virtual void ConnectionStateInfo(bool connected)
        {
            VPLogger.Debug("Real-time connection " + (connected ? "up" : "down"));
        }

        /// <summary>
        /// Exceptions from an override are published instead of escaping into the SignalR callback.
        /// </summary>
        private void OnValuesUpdated(UpdateValueData data)
        {
            try
            {
                ValuesUpdated(data);
            }
            catch (Exception ex)
            {
                ex.PublishEx();
            }
        }

        private void OnStateChanged(HubConnection connection, ConnectionState state)
        {
            // Connecting is ignored. Connected is reported as true, and Reconnecting and
            // Disconnected as false.
            if (state == ConnectionState.Connecting)
                return;
            if (state == ConnectionState.Connected)
                lock (_lock)
                    _wasConnected |= connection == _connection;
            try
            {
                ConnectionStateInfo(state == ConnectionState.Connected);
            }
            catch (Exception ex)
            {
                ex.PublishEx();
            }
        }

        // A connection that was up and closed without GoOffline asks the add-in to reconnect.
        private void OnClosed(HubConnection connection)
        {
            lock (_lock)
                if (_stopRequested || connection != _connection || !_wasConnected)
                    return;
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(true);
        }

        private void JoinGroups()
        {
            List<string> jobs;
            // Copies the ids under the lock and calls the hub outside it, so JoinGroup can add ids
            // in the meantime.
            lock (_lock)
                jobs = _jobs.ToList();
            foreach (var jobId in jobs)
                Invoke("JoinGroup", ClientHash + ":" + jobId);
        }

        /// <summary>
        /// Never throws. A synchronous failure, such as HubProxy still null before the first
        /// Connect, is published and a completed task returned; an asynchronous failure is
        /// published from the continuation.
        /// </summary>
        private Task Invoke(string method, object argument)
        {
            try
            {
                return HubProxy.Invoke(method, argument).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                        t.Exception.GetBaseException().PublishEx();
                });
            }
            catch (Exception ex)
            {
                ex.PublishEx();
                return Task.CompletedTask;
            }
        }
    }
}
