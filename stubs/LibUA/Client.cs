// Stand-in for the LibUA OPC UA client library (not served by NuGet): the Client members the project calls,
// working over an in-memory OPC UA address space (MemoryServer) registered under the host and port the client
// connects to. Sessions, reads, writes, browsing and subscriptions with data-change notifications are served
// from that node map.
using System.Collections.Concurrent;
using LibUA.Core;

namespace LibUA
{
    /// <summary>In-memory OPC UA server: nodes with attributes and forward hierarchical references.</summary>
    public sealed class MemoryServer
    {
        private static readonly ConcurrentDictionary<string, MemoryServer> Registry = new(StringComparer.OrdinalIgnoreCase);

        internal sealed class Node
        {
            public required NodeId Id;
            public required NodeClass NodeClass;
            public required QualifiedName BrowseName;
            public required LocalizedText DisplayName;
            public object? Value;
            public NodeId? DataType;
            public byte AccessLevel;
            public readonly List<NodeId> Children = new();
        }

        internal readonly Dictionary<NodeId, Node> Nodes = new();
        internal event Action<NodeId, object?>? ValueChanged;
        internal event Action? Stopped;
        private volatile bool _running = true;
        private int _connectAttempts;

        /// <summary>Session and subscription generations: raising one invalidates what clients hold.</summary>
        internal int SessionEpoch;
        internal int SubscriptionEpoch;

        /// <summary>Subscriptions a session may create; further CreateSubscription calls are refused.</summary>
        public int MaxSubscriptions { get; set; } = int.MaxValue;

        /// <summary>Connect calls received, served or refused.</summary>
        public int ConnectAttempts => Volatile.Read(ref _connectAttempts);

        public bool IsRunning => _running;

        public object SyncRoot { get; } = new();

        public MemoryServer()
        {
            Nodes[new NodeId(0, 85u)] = new Node
            {
                Id = new NodeId(0, 85u), NodeClass = NodeClass.Object,
                BrowseName = new QualifiedName(0, "Objects"), DisplayName = new LocalizedText("Objects"),
            };
            // Server object with ServerStatus.State (0 = Running), the node clients read as a keep-alive.
            AddObject(new NodeId(0, 85u), new NodeId(0, 2253u), "Server");
            AddVariable(new NodeId(0, 2253u), new NodeId(0, 2256u), "ServerStatus", null, new NodeId(0, 862u), 1);
            AddVariable(new NodeId(0, 2256u), new NodeId(0, 2259u), "State", 0, new NodeId(0, 852u), 1);
        }

        /// <summary>The device goes away: every open connection closes and new ones are refused until <see cref="Start"/>.</summary>
        public void Stop()
        {
            _running = false;
            Stopped?.Invoke();
        }

        public void Start() => _running = true;

        /// <summary>The server forgets its sessions (as after a session timeout); connections stay open.</summary>
        public void ExpireSessions() => Interlocked.Increment(ref SessionEpoch);

        /// <summary>The server forgets its subscriptions (as after a lifetime expiry); sessions stay valid.</summary>
        public void DropSubscriptions() => Interlocked.Increment(ref SubscriptionEpoch);

        internal bool Accept()
        {
            Interlocked.Increment(ref _connectAttempts);
            return _running;
        }

        public static void Register(string host, int port, MemoryServer server) => Registry[$"{host}:{port}"] = server;

        public static void Unregister(string host, int port) => Registry.TryRemove($"{host}:{port}", out _);

        internal static MemoryServer? Find(string host, int port) => Registry.TryGetValue($"{host}:{port}", out var s) ? s : null;

        public void AddObject(NodeId parent, NodeId id, string name) => Add(parent, new Node
        {
            Id = id, NodeClass = NodeClass.Object, BrowseName = new QualifiedName(id.NamespaceIndex, name), DisplayName = new LocalizedText(name),
        });

        /// <param name="dataType">Built-in data type node (ns 0, e.g. i=1 Boolean, i=6 Int32, i=11 Double).</param>
        /// <param name="accessLevel">Bit 0 CurrentRead, bit 1 CurrentWrite.</param>
        public void AddVariable(NodeId parent, NodeId id, string name, object? value, NodeId dataType, byte accessLevel = 3) => Add(parent, new Node
        {
            Id = id, NodeClass = NodeClass.Variable, BrowseName = new QualifiedName(id.NamespaceIndex, name), DisplayName = new LocalizedText(name),
            Value = value, DataType = dataType, AccessLevel = accessLevel,
        });

        /// <summary>Sets a variable's value as the device would; subscribed clients are notified.</summary>
        public void SetValue(NodeId id, object? value)
        {
            lock (SyncRoot)
            {
                if (!Nodes.TryGetValue(id, out var node) || node.NodeClass != NodeClass.Variable) throw new KeyNotFoundException(id.ToString());
                node.Value = value;
            }
            ValueChanged?.Invoke(id, value);
        }

        public object? GetValue(NodeId id) { lock (SyncRoot) return Nodes.TryGetValue(id, out var n) ? n.Value : null; }

        private void Add(NodeId parent, Node node)
        {
            lock (SyncRoot)
            {
                if (!Nodes.TryGetValue(parent, out var p)) throw new KeyNotFoundException(parent.ToString());
                Nodes[node.Id] = node;
                if (!p.Children.Contains(node.Id)) p.Children.Add(node.Id);
            }
        }

        internal StatusCode Write(NodeId id, uint attribute, object? value)
        {
            lock (SyncRoot)
            {
                if (!Nodes.TryGetValue(id, out var node)) return StatusCode.BadNodeIdUnknown;
                if (attribute != (uint)NodeAttribute.Value) return StatusCode.BadWriteNotSupported;
                if (node.NodeClass != NodeClass.Variable) return StatusCode.BadAttributeIdInvalid;
                if ((node.AccessLevel & 2) == 0) return StatusCode.BadNotWritable;
                if (node.Value != null && value != null && node.Value.GetType() != value.GetType()) return StatusCode.BadTypeMismatch;
                node.Value = value;
            }
            ValueChanged?.Invoke(id, value);
            return StatusCode.Good;
        }

        internal DataValue Read(NodeId id, uint attribute)
        {
            lock (SyncRoot)
            {
                if (!Nodes.TryGetValue(id, out var node)) return new DataValue(null, StatusCode.BadNodeIdUnknown);
                return (NodeAttribute)attribute switch
                {
                    NodeAttribute.NodeId => new DataValue(node.Id),
                    NodeAttribute.NodeClass => new DataValue((int)node.NodeClass),
                    NodeAttribute.BrowseName => new DataValue(node.BrowseName),
                    NodeAttribute.DisplayName => new DataValue(node.DisplayName),
                    NodeAttribute.Value when node.NodeClass == NodeClass.Variable => new DataValue(node.Value, null, DateTime.UtcNow, DateTime.UtcNow),
                    NodeAttribute.DataType when node.DataType != null => new DataValue(node.DataType),
                    NodeAttribute.AccessLevel when node.NodeClass == NodeClass.Variable => new DataValue(node.AccessLevel),
                    NodeAttribute.UserAccessLevel when node.NodeClass == NodeClass.Variable => new DataValue(node.AccessLevel),
                    _ => new DataValue(null, StatusCode.BadAttributeIdInvalid),
                };
            }
        }
    }

    public class Client : IDisposable
    {
        private readonly string _target;
        private readonly int _port;
        private MemoryServer? _server;
        private bool _channelOpen;
        private bool _sessionCreated;
        private bool _sessionActive;
        private uint _nextSubscription = 1;
        private uint _nextMonitoredItem = 1;
        private readonly Dictionary<uint, Subscription> _subscriptions = new();
        private int _sessionEpoch;

        private sealed class Subscription
        {
            public int Epoch;
            public bool PublishingEnabled;
            public readonly Dictionary<NodeId, List<uint>> HandlesByNode = new();
        }

        /// <summary>
        /// This stub stores timeout and maximumMessageSize but applies neither, since every call
        /// answers at once from memory; the real LibUA client talks to a server over TCP.
        /// </summary>
        public Client(string target, int port, int timeout, int maximumMessageSize = 1 << 18)
        {
            _target = target;
            _port = port;
            Timeout = timeout;
            MaximumMessageSize = maximumMessageSize;
        }

        public int Timeout { get; }
        public int MaximumMessageSize { get; }

        public bool IsConnected => _server != null;

        public event Action? OnConnectionClosed;

        public virtual void NotifySubscriptionStatus(uint subscrId, StatusCode status) { }

        public virtual void NotifyDataChangeNotifications(uint subscrId, uint[] clientHandles, DataValue[] notifications) { }

        /// <summary>
        /// Opens no socket, unlike the real LibUA client: it looks up the MemoryServer registered
        /// under the same "host:port" key, compared case-insensitively, and gives
        /// BadConnectionRejected when none is registered or that server is stopped.
        /// </summary>
        public StatusCode Connect()
        {
            var server = MemoryServer.Find(_target, _port);
            if (server == null || !server.Accept()) return StatusCode.BadConnectionRejected;
            _server = server;
            server.ValueChanged += OnValueChanged;
            server.Stopped += Disconnect;
            return StatusCode.Good;
        }

        /// <summary>
        /// serverCert is ignored here, and any mode or policy other than None is refused; the real
        /// client can also open signed and encrypted channels.
        /// </summary>
        public StatusCode OpenSecureChannel(MessageSecurityMode messageSecurityMode, SecurityPolicy securityPolicy, byte[]? serverCert)
        {
            if (_server == null) return StatusCode.BadServerNotConnected;
            if (messageSecurityMode != MessageSecurityMode.None || securityPolicy != SecurityPolicy.None)
                return StatusCode.BadSecureChannelClosed; // only unsecured channels are served here
            _channelOpen = true;
            return StatusCode.Good;
        }

        /// <summary>
        /// clientDesc, sessionName and requestedSessionTimeout are ignored; a session here never
        /// times out on its own, only when MemoryServer.ExpireSessions raises the epoch.
        /// </summary>
        public StatusCode CreateSession(ApplicationDescription clientDesc, string sessionName, int requestedSessionTimeout)
        {
            if (_server == null) return StatusCode.BadServerNotConnected;
            if (!_channelOpen) return StatusCode.BadSecureChannelIdInvalid;
            _sessionCreated = true;
            return StatusCode.Good;
        }

        /// <summary>
        /// The stub itself refuses every token but an anonymous one; with the real client the
        /// server decides whether a user name or other token is accepted.
        /// </summary>
        public StatusCode ActivateSession(object identityToken, string[] localeIDs)
        {
            if (!_sessionCreated) return StatusCode.BadSessionIdInvalid;
            if (identityToken is not UserIdentityAnonymousToken) return StatusCode.BadUserAccessDenied;
            _sessionActive = true;
            _sessionEpoch = Volatile.Read(ref _server!.SessionEpoch);
            return StatusCode.Good;
        }

        public StatusCode Read(ReadValueId[] readValueIds, out DataValue[] results)
        {
            results = Array.Empty<DataValue>();
            var check = SessionCheck(out var server);
            if (check != StatusCode.Good) return check;
            results = readValueIds.Select(r => server.Read(r.NodeId, r.AttributeId)).ToArray();
            return StatusCode.Good;
        }

        public StatusCode Write(WriteValue[] writeValues, out uint[] results)
        {
            results = Array.Empty<uint>();
            var check = SessionCheck(out var server);
            if (check != StatusCode.Good) return check;
            results = writeValues.Select(w => (uint)server.Write(w.NodeId, w.AttributeId, w.Value.Value)).ToArray();
            return StatusCode.Good;
        }

        /// <summary>
        /// The reference type, subtype flag, node class mask and result mask of each request are
        /// ignored, and no continuation points are returned. Any direction but Inverse, Both
        /// included, lists only forward children. The reference and type definition ids are chosen
        /// from the target's node class alone, and requestedMaxReferencesPerNode just cuts the
        /// list.
        /// </summary>
        public StatusCode Browse(BrowseDescription[] requests, uint requestedMaxReferencesPerNode, out BrowseResult[] results)
        {
            results = Array.Empty<BrowseResult>();
            var check = SessionCheck(out var server);
            if (check != StatusCode.Good) return check;
            var list = new List<BrowseResult>();
            lock (server.SyncRoot)
            {
                foreach (var req in requests)
                {
                    if (!server.Nodes.TryGetValue(req.Id, out var node))
                    {
                        list.Add(new BrowseResult((uint)StatusCode.BadNodeIdUnknown, null, Array.Empty<ReferenceDescription>()));
                        continue;
                    }
                    var refs = req.Direction == BrowseDirection.Inverse
                        ? server.Nodes.Values.Where(n => n.Children.Contains(req.Id)).Select(n => (n, false))
                        : node.Children.Select(c => (server.Nodes[c], true));
                    var max = requestedMaxReferencesPerNode == 0 ? int.MaxValue : (int)Math.Min(requestedMaxReferencesPerNode, int.MaxValue);
                    list.Add(new BrowseResult((uint)StatusCode.Good, null, refs.Take(max).Select(t => new ReferenceDescription(
                        new NodeId(0, t.Item1.NodeClass == NodeClass.Variable ? 47u : 35u), // HasComponent / Organizes
                        t.Item2, t.Item1.Id, t.Item1.BrowseName, t.Item1.DisplayName, t.Item1.NodeClass,
                        new NodeId(0, t.Item1.NodeClass == NodeClass.Variable ? 63u : 58u))).ToArray())); // BaseDataVariableType / BaseObjectType
                }
            }
            results = list.ToArray();
            return StatusCode.Good;
        }

        /// <summary>
        /// Publishing interval, notification limit and priority are ignored: there are no publish
        /// cycles as with the real client, and each value change is delivered as soon as it
        /// happens.
        /// </summary>
        public StatusCode CreateSubscription(double requestedPublishingInterval, uint maxNotificationsPerPublish, bool publishingEnabled, byte priority, out uint result)
        {
            result = 0;
            var check = SessionCheck(out _);
            if (check != StatusCode.Good) return check;
            lock (_subscriptions)
            {
                var server = _server!;
                if (_subscriptions.Values.Count(s => s.Epoch == server.SubscriptionEpoch) >= server.MaxSubscriptions)
                    return StatusCode.BadTooManySubscriptions;
                result = _nextSubscription++;
                _subscriptions[result] = new Subscription { PublishingEnabled = publishingEnabled, Epoch = server.SubscriptionEpoch };
            }
            return StatusCode.Good;
        }

        /// <summary>
        /// timestampsToReturn, filters and sampling intervals have no effect here; initial values
        /// are sent from a thread-pool task, later changes on the thread that called SetValue or
        /// Write.
        /// </summary>
        public StatusCode CreateMonitoredItems(uint subscriptionId, TimestampsToReturn timestampsToReturn, MonitoredItemCreateRequest[] requests, out MonitoredItemCreateResult[] results)
        {
            results = Array.Empty<MonitoredItemCreateResult>();
            var check = SessionCheck(out var server);
            if (check != StatusCode.Good) return check;
            var created = new List<MonitoredItemCreateResult>();
            var initial = new List<(uint Handle, DataValue Value)>();
            lock (_subscriptions)
            {
                if (!TryGetLive(subscriptionId, out var sub)) return StatusCode.BadSubscriptionIdInvalid;
                foreach (var req in requests)
                {
                    var value = server.Read(req.ItemToMonitor.NodeId, req.ItemToMonitor.AttributeId);
                    if (value.StatusCode is { } bad && (bad & 0x80000000u) != 0)
                    {
                        created.Add(new MonitoredItemCreateResult((StatusCode)bad, 0, 0, 0));
                        continue;
                    }
                    var handle = req.RequestedParameters.ClientHandle;
                    if (!sub.HandlesByNode.TryGetValue(req.ItemToMonitor.NodeId, out var handles))
                        sub.HandlesByNode[req.ItemToMonitor.NodeId] = handles = new List<uint>();
                    handles.Add(handle);
                    created.Add(new MonitoredItemCreateResult(StatusCode.Good, _nextMonitoredItem++, req.RequestedParameters.SamplingInterval, Math.Max(1u, req.RequestedParameters.QueueSize)));
                    if (req.Mode == MonitoringMode.Reporting && sub.PublishingEnabled) initial.Add((handle, value));
                }
            }
            results = created.ToArray();
            if (initial.Count > 0)
            {
                var handles = initial.Select(i => i.Handle).ToArray();
                var values = initial.Select(i => i.Value).ToArray();
                Task.Run(() => NotifyDataChangeNotifications(subscriptionId, handles, values));
            }
            return StatusCode.Good;
        }

        public StatusCode SetPublishingMode(bool publishingEnabled, uint[] subscriptionIds, out uint[] results)
        {
            results = Array.Empty<uint>();
            var check = SessionCheck(out _);
            if (check != StatusCode.Good) return check;
            lock (_subscriptions)
                results = subscriptionIds.Select(id =>
                {
                    if (!TryGetLive(id, out var sub)) return (uint)StatusCode.BadSubscriptionIdInvalid;
                    sub.PublishingEnabled = publishingEnabled;
                    return (uint)StatusCode.Good;
                }).ToArray();
            return StatusCode.Good;
        }

        public StatusCode DeleteSubscription(uint[] subscriptionIds, out uint[] results)
        {
            results = Array.Empty<uint>();
            var check = SessionCheck(out _);
            if (check != StatusCode.Good) return check;
            lock (_subscriptions)
                results = subscriptionIds.Select(id => _subscriptions.Remove(id) ? (uint)StatusCode.Good : (uint)StatusCode.BadSubscriptionIdInvalid).ToArray();
            return StatusCode.Good;
        }

        private StatusCode SessionCheck(out MemoryServer server)
        {
            server = _server!;
            if (_server == null) return StatusCode.BadServerNotConnected;
            if (!_sessionActive) return StatusCode.BadSessionNotActivated;
            if (_sessionEpoch != Volatile.Read(ref server.SessionEpoch)) return StatusCode.BadSessionIdInvalid;
            return StatusCode.Good;
        }

        /// <summary>A subscription this session created that the server still holds.</summary>
        private bool TryGetLive(uint id, out Subscription sub) =>
            _subscriptions.TryGetValue(id, out sub!) && _server is { } server && sub.Epoch == server.SubscriptionEpoch;

        private void OnValueChanged(NodeId id, object? value)
        {
            List<(uint Sub, uint[] Handles)> due = new();
            lock (_subscriptions)
                foreach (var (subId, sub) in _subscriptions)
                    if (sub.PublishingEnabled && TryGetLive(subId, out _) && sub.HandlesByNode.TryGetValue(id, out var handles))
                        due.Add((subId, handles.ToArray()));
            foreach (var (subId, handles) in due)
            {
                var dv = new DataValue(value, null, DateTime.UtcNow, DateTime.UtcNow);
                NotifyDataChangeNotifications(subId, handles, handles.Select(_ => dv).ToArray());
            }
        }

        public void Disconnect()
        {
            var server = _server;
            if (server == null) return;
            server.ValueChanged -= OnValueChanged;
            server.Stopped -= Disconnect;
            _server = null;
            _channelOpen = _sessionCreated = _sessionActive = false;
            lock (_subscriptions) _subscriptions.Clear();
            OnConnectionClosed?.Invoke();
        }

        public void Dispose() => Disconnect();
    }
}
