// Stand-in for the ElbeZo server's SignalR 2 endpoint (/signalr, long polling) with the hub ValuesHub.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ElbeZoServer
{
    internal class Hub
    {
        /// <summary>
        /// SignalR's default connection timeout is 110 seconds; here each long poll returns, empty
        /// if nothing arrived, after at most 20.
        /// </summary>
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly Dictionary<string, HashSet<string>> _groups = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, JToken> _renderRanges = new Dictionary<string, JToken>();
        private readonly object _lock = new object();

        // A client's connection: the messages it has not confirmed (by the messageId of its next poll), numbered by Cursor.
        private class Connection
        {
            public string Id;
            public long Cursor;
            public bool Closed;
            public readonly List<KeyValuePair<long, JToken>> Queue = new List<KeyValuePair<long, JToken>>();
            public TaskCompletionSource<bool> Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public async Task<JObject> Handle(string action, HttpListenerRequest request, string body)
        {
            var query = request.QueryString;
            var token = query["connectionToken"] ?? query["connectionId"];
            switch (action)
            {
                case "negotiate":
                    // Real SignalR hands out an encrypted connection token that differs from the
                    // connection ID; here both are the same new GUID.
                    var id = Guid.NewGuid().ToString();
                    return new JObject
                    {
                        ["Url"] = "/signalr", ["ConnectionToken"] = id, ["ConnectionId"] = id, ["KeepAliveTimeout"] = null,
                        ["DisconnectTimeout"] = 30.0, ["ConnectionTimeout"] = PollTimeout.TotalSeconds, ["TryWebSockets"] = false,
                        ["ProtocolVersion"] = query["clientProtocol"] ?? "1.5", ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
                    };
                case "connect":
                    var connection = Find(token);
                    lock (_lock)
                        return new JObject { ["C"] = connection.Cursor.ToString(), ["S"] = 1, ["M"] = new JArray() };
                case "start":
                    return new JObject { ["Response"] = "started" };
                case "poll":
                case "reconnect":
                    return await Poll(Find(token), query["messageId"]);
                case "send":
                    return Invoke(Find(token), JObject.Parse(HttpUtility.ParseQueryString(body)["data"]));
                case "abort":
                    Close(token);
                    return new JObject();
                case "ping":
                    return new JObject { ["Response"] = "pong" };
                default:
                    throw new InvalidOperationException("Unknown SignalR request " + action);
            }
        }

        /// <summary>
        /// Real SignalR rejects a connection token it cannot decrypt; here any non-empty token is
        /// accepted and gets a new connection the first time it is seen.
        /// </summary>
        private Connection Find(string token)
        {
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("The connection token is missing");
            lock (_lock)
            {
                if (!_connections.TryGetValue(token, out var connection))
                    _connections[token] = connection = new Connection { Id = token };
                return connection;
            }
        }

        private async Task<JObject> Poll(Connection connection, string messageId)
        {
            long.TryParse(messageId, out var seen);
            var deadline = DateTime.UtcNow + PollTimeout;
            while (true)
            {
                Task signal;
                lock (_lock)
                {
                    connection.Queue.RemoveAll(m => m.Key <= seen);
                    if (connection.Queue.Count > 0 || connection.Closed || DateTime.UtcNow >= deadline)
                        return new JObject { ["C"] = connection.Cursor.ToString(), ["M"] = new JArray(connection.Queue.Select(m => m.Value)) };
                    if (connection.Signal.Task.IsCompleted)
                        connection.Signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    signal = connection.Signal.Task;
                }
                await Task.WhenAny(signal, Task.Delay(deadline - DateTime.UtcNow));
            }
        }

        private JObject Invoke(Connection connection, JObject invocation)
        {
            var args = (JArray)invocation["A"];
            var result = new JObject { ["I"] = invocation["I"] };
            lock (_lock)
            {
                switch (((string)invocation["M"]).ToLowerInvariant())
                {
                    case "joingroup":
                        var group = (string)args[0];
                        if (!_groups.ContainsKey(group))
                            _groups[group] = new HashSet<string>();
                        _groups[group].Add(connection.Id);
                        break;
                    case "sendvalues":
                        var message = new JObject { ["H"] = invocation["H"], ["M"] = "ValuesUpdated", ["A"] = new JArray(args[0]) };
                        if (_groups.TryGetValue((string)args[0]["JobId"] ?? "", out var members))
                            foreach (var other in members.Where(m => m != connection.Id && _connections.ContainsKey(m)).Select(m => _connections[m]))
                            {
                                other.Queue.Add(new KeyValuePair<long, JToken>(++other.Cursor, message));
                                other.Signal.TrySetResult(true);
                            }
                        break;
                    case "updaterenderranges":
                        _renderRanges[(string)args[0]["JobId"] ?? ""] = args[0];
                        break;
                    default:
                        result["E"] = "'" + invocation["M"] + "' method could not be resolved.";
                        break;
                }
            }
            return result;
        }

        private void Close(string token)
        {
            lock (_lock)
            {
                if (token == null || !_connections.TryGetValue(token, out var connection))
                    return;
                connection.Closed = true;
                connection.Signal.TrySetResult(true);
                _connections.Remove(token);
                foreach (var members in _groups.Values)
                    members.Remove(token);
            }
        }
    }
}
