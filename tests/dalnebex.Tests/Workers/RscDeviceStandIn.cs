// Stand-in for a Festo CPX-E / PLCnext controller's RSC endpoint (TCP, optionally TLS): version probe, CONNECT,
// service lookup, password login with security token, DataAccess read/write, subscriptions, variable browse,
// DISCONNECT. It speaks through the product's own RSC frame codec and answers from its variable image.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using dalnebex.Connect.Protocols.Festo.Rsc;

namespace dalnebex.Tests.Workers;

/// <summary>
/// Emulates the controller side of an RSC association over loopback TCP, with TLS when asked, and
/// answers from the shared Variables image that tests fill and inspect. AcceptAsync hands each
/// accepted client to ServeAsync, which decodes frames, answers the handshake commands directly,
/// gates InvokeRequest on the session token and passes it to Invoke. Invoke dispatches on the
/// (service handle, method handle) pair to the read, write, subscription and browse helpers. Login
/// tokens, subscription ids and subscriptions are shared by all connections. The counters and
/// CreatedKinds record what clients asked for, so tests can assert on them.
/// </summary>
internal sealed class RscDeviceStandIn : IAsyncDisposable
{
    /// <summary>One controller variable: its IEC type name, its value and whether the gateway may write it.</summary>
    public sealed class Variable
    {
        public Variable(string typeName, object value, bool writable)
        {
            TypeName = typeName;
            Value = value;
            Writable = writable;
        }

        public string TypeName { get; }
        /// <summary>
        /// Settable so that Set and a successful WriteOne can replace the value; its runtime type
        /// also decides how WriteOne converts incoming values and how Tagged encodes reads.
        /// </summary>
        public object Value { get; set; }
        public bool Writable { get; }
    }

    private const ushort ProviderHandle = 0x10;
    private const uint InvalidSecurityToken = 0x8000_0005u;
    private const uint UnknownServiceHandle = 0x4000_0002u;
    private const uint UnknownMethodHandle = 0x4000_0003u;
    private const uint SubscriptionCouldNotBeCreated = 0x404u;
    private const uint SubscriptionHandleNotFound = 0x402u;

    /// <summary>
    /// Invoke's switch matches these handles as literal numbers (1 to 5), so changing a handle here
    /// also needs the matching cases changed.
    /// </summary>
    private static readonly Dictionary<string, ushort> ServiceHandles = new(StringComparer.Ordinal)
    {
        [RscServiceNames.PasswordAuthentication] = 1,
        [RscServiceNames.DataAccess] = 2,
        [RscServiceNames.Subscription] = 3,
        [RscServiceNames.VariableBrowse] = 4,
        [RscServiceNames.DeviceIdentification] = 5,
    };

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Every live connection is tracked here so DropConnections and DisposeAsync can close it; only
    /// the keys are used.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    /// <summary>
    /// Subscription lists are keyed by id and are not tied to the connection that created them. Ids
    /// start at 1 because _nextSubscription is incremented before use.
    /// </summary>
    private readonly ConcurrentDictionary<uint, List<string>> _subscriptions = new();
    private readonly X509Certificate2? _certificate;
    private readonly Task _accept;
    /// <summary>
    /// The first login returns 0x1235, because the counter is incremented before it is handed out;
    /// the counter is shared by all connections.
    /// </summary>
    private int _nextToken = 0x1234;
    private int _nextSubscription;

    public RscDeviceStandIn(bool tls = false)
    {
        if (tls) _certificate = CreateCertificate();
        _listener.Start();
        _accept = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string User { get; set; } = "admin";
    public string Password { get; set; } = "s3cret";
    public ConcurrentDictionary<string, Variable> Variables { get; } = new(StringComparer.Ordinal);
    /// <summary>The subscription kinds Subscription.Create accepts.</summary>
    public HashSet<RscSubscriptionKind> SubscriptionKinds { get; } = [RscSubscriptionKind.HighPerformance, RscSubscriptionKind.DirectRead];
    /// <summary>
    /// These are public fields rather than properties so Invoke can pass them by ref to
    /// Interlocked.Increment from concurrent connections.
    /// </summary>
    public int Logins;
    public int Writes;
    public int DirectReads;
    public ConcurrentQueue<string> CreatedKinds { get; } = new();

    public void Add(string path, string typeName, object value, bool writable = false)
        => Variables[path] = new Variable(typeName, value, writable);

    public object Get(string path) => Variables[path].Value;
    public void Set(string path, object value) => Variables[path].Value = value;

    /// <summary>Closes every open association, as a controller restart or a pulled cable does.</summary>
    public void DropConnections()
    {
        // Disposing a client makes its pending frame read throw, which ends that connection's
        // ServeAsync.
        foreach (var client in _clients.Keys) client.Dispose();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=rsc-stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window starts one day back, so clock differences cannot make the
        // certificate not yet valid.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from the PFX export gives a certificate with its private key attached that
        // outlives the disposed key and temporary certificate.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Stopping the listener or cancelling _stop makes the accept throw, and the loop ends
            // quietly.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _clients[client] = 0;
            // Each connection runs on its own task; any exception, such as a dropped socket or a
            // bad frame, ends only that connection, and the finally block unregisters and closes
            // it.
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(client); }
                catch { /* the association ended */ }
                finally { _clients.TryRemove(client, out _); client.Dispose(); }
            });
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        Stream stream = client.GetStream();
        if (_certificate is not null)
        {
            var tls = new SslStream(stream, false);
            // No client certificate is requested and no revocation check is made, so a client only
            // has to accept the self-signed certificate.
            await tls.AuthenticateAsServerAsync(_certificate, false, false);
            stream = tls;
        }
        // Null until a CreateSession succeeds on this connection; Invoke may set it to a token or
        // back to null.
        uint? session = null;
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            var frame = await RscFrameReader.ReadAsync(stream, ct: ct);
            var h = frame.Header;
            byte[] reply;
            switch (h.CommandType)
            {
                case RscCommandType.GetServiceRequest:
                    // The version probe names a service; a known one gets a handle.
                    reply = RscFrameWriter.HeaderOnly(new RscHeader(4, RscHeader.DataTagging, RscCommandType.GetServiceConfirmation,
                        ServiceHandle: frame.ServiceName == RscServiceNames.Version ? (ushort)1 : (ushort)0));
                    break;
                case RscCommandType.ConnectRequest:
                    // The confirmed version is the lower of the client's and 4; a client offering
                    // 5 gets 4, and one offering 3 gets 3.
                    reply = RscFrameWriter.HeaderOnly(new RscHeader(Math.Min(h.Version, (byte)4), RscHeader.DataTagging, RscCommandType.ConnectConfirm));
                    break;
                case RscCommandType.GetServiceProviderRequest:
                    reply = frame.ServiceName == RscServiceNames.Provider
                        ? RscFrameWriter.HeaderOnly(new RscHeader(4, RscHeader.DataTagging, RscCommandType.GetServiceProviderConfirmation, ServiceHandle: ProviderHandle))
                        : RscFrameWriter.Error(UnknownServiceHandle, "no provider " + frame.ServiceName);
                    break;
                case RscCommandType.GetServiceExtRequest:
                    // The lookup succeeds only when the request names the provider handle given
                    // out earlier and a service known to ServiceHandles.
                    reply = frame.ProviderHandle == ProviderHandle && ServiceHandles.TryGetValue(frame.ServiceName!, out var service)
                        ? RscFrameWriter.HeaderOnly(new RscHeader(4, RscHeader.DataTagging, RscCommandType.GetServiceExtConfirmation,
                            ServiceHandle: service, ServiceProviderHandle: ProviderHandle))
                        : RscFrameWriter.Error(UnknownServiceHandle, "no service " + frame.ServiceName);
                    break;
                case RscCommandType.InvokeRequest:
                    // Any service other than password authentication requires a login on this
                    // connection and the token it returned. Before login, or with a stale token,
                    // every call fails with InvalidSecurityToken.
                    if (h.ServiceHandle != ServiceHandles[RscServiceNames.PasswordAuthentication] && (session is null || frame.SecurityToken != session))
                    {
                        reply = RscFrameWriter.Error(InvalidSecurityToken);
                        break;
                    }
                    reply = Invoke(frame, ref session);
                    break;
                case RscCommandType.DisconnectRequest:
                    await stream.WriteAsync(RscFrameWriter.HeaderOnly(new RscHeader(h.Version, RscHeader.DataTagging, RscCommandType.DisconnectConfirm)), ct);
                    // Returning after the confirmation lets the finally block in AcceptAsync close
                    // the socket.
                    return;
                default:
                    reply = RscFrameWriter.Error(0x4000_0004u, "invalid command");
                    break;
            }
            await stream.WriteAsync(reply, ct);
        }
    }

    private byte[] Invoke(RscFrame frame, ref uint? session)
    {
        var h = frame.Header;
        var args = frame.Values;
        // Confirm and Fail echo the request's provider, service and method handles, so each reply
        // matches its request.
        byte[] Confirm(params RscVariant[] values)
            => RscFrameWriter.Invoke(h.ServiceProviderHandle, h.ServiceHandle, h.MethodHandle,
                w => { foreach (var v in values) w.Write(v); }, command: RscCommandType.InvokeConfirmation);
        byte[] Fail(uint code, string message)
            => RscFrameWriter.Error(code, message, provider: h.ServiceProviderHandle, service: h.ServiceHandle, method: h.MethodHandle);

        switch (h.ServiceHandle, h.MethodHandle)
        {
            case (1, RscMethodHandles.PasswordAuthentication.CreateSession):
            {
                var user = (string)args[0].Value!;
                var password = (string)args[1].Value!;   // a SecureString body carries the text
                if (user != User || password != Password)
                    return Confirm(new RscVariant(RscType.Int32, (int)RscAuthenticationError.InvalidCredentials), new RscVariant(RscType.Uint32, 0u));
                Interlocked.Increment(ref Logins);
                session = (uint)Interlocked.Increment(ref _nextToken);
                return Confirm(new RscVariant(RscType.Int32, 0), new RscVariant(RscType.Uint32, session.Value));
            }
            case (1, RscMethodHandles.PasswordAuthentication.CloseSession):
                session = null;
                return Confirm();
            case (2, RscMethodHandles.DataAccess.Read):
                Interlocked.Increment(ref DirectReads);
                // Missing names do not fail the call: ReadItems reports them item by item.
                return Confirm(ReadItems(Names(args[0])));
            case (2, RscMethodHandles.DataAccess.Write):
            {
                // Each item is a two-element struct of name and value; a result code is produced
                // per item in request order. Writes counts calls, not items.
                var codes = args[0].Items!.Select(item => new RscVariant(RscType.Uint8,
                    WriteOne((string)item.Items![0].Value!, item.Items[1].ToClrValue()))).ToArray();
                Interlocked.Increment(ref Writes);
                return Confirm(RscVariant.Sequence(new RscDescriptor(RscType.Uint8), codes));
            }
            case (3, RscMethodHandles.Subscription.Create):
            {
                var kind = (RscSubscriptionKind)(byte)args[0].Value!;
                // The kind is recorded before the check, so refused kinds also appear in
                // CreatedKinds.
                CreatedKinds.Enqueue(kind.ToString());
                if (!SubscriptionKinds.Contains(kind)) return Fail(SubscriptionCouldNotBeCreated, $"{kind} subscriptions are not available");
                var id = (uint)Interlocked.Increment(ref _nextSubscription);
                _subscriptions[id] = [];
                return Confirm(new RscVariant(RscType.Uint32, id));
            }
            case (3, RscMethodHandles.Subscription.AddVariables):
            {
                if (!_subscriptions.TryGetValue((uint)args[0].Value!, out var list)) return Fail(SubscriptionHandleNotFound, "no such subscription");
                var codes = new List<RscVariant>();
                // Unknown names are answered with NotExists and are not added; repeating a name
                // adds it twice.
                foreach (var name in Names(args[1]))
                {
                    var known = Variables.ContainsKey(name);
                    if (known) list.Add(name);
                    codes.Add(new RscVariant(RscType.Uint8, (byte)(known ? RscDataAccessError.None : RscDataAccessError.NotExists)));
                }
                return Confirm(RscVariant.Sequence(new RscDescriptor(RscType.Uint8), codes.ToArray()));
            }
            case (3, RscMethodHandles.Subscription.Subscribe):
                // Answers with a status byte rather than a failure frame: 0 when the id exists,
                // UnvalidSubscription otherwise.
                return Confirm(new RscVariant(RscType.Uint8, (byte)(_subscriptions.ContainsKey((uint)args[0].Value!) ? 0 : (byte)RscDataAccessError.UnvalidSubscription)));
            case (3, RscMethodHandles.Subscription.GetVariableInfos):
            {
                // The controller reports its own order (here: reversed), with the component prefix the gateway did not send.
                if (!_subscriptions.TryGetValue((uint)args[0].Value!, out var list)) return Fail(SubscriptionHandleNotFound, "no such subscription");
                // For a list [a, b] the reply lists b then a, each under its qualified name, with
                // the IEC type mapped by DataType.
                var infos = DeliveryOrder(list).Select(n => RscVariant.Struct(
                    new RscVariant(RscType.Utf8String, Qualified(n)),
                    new RscVariant(RscType.Uint32, (uint)DataType(Variables[n].TypeName)))).ToArray();
                return Confirm(RscVariant.Sequence(new RscDescriptor(RscType.Struct, null, 2), infos));
            }
            case (3, RscMethodHandles.Subscription.ReadValues):
                // Values come in the same reversed order as GetVariableInfos, so clients must
                // match them by that order, not by their own.
                return _subscriptions.TryGetValue((uint)args[0].Value!, out var subscribed)
                    ? Confirm(ReadItems(DeliveryOrder(subscribed)))
                    : Fail(SubscriptionHandleNotFound, "no such subscription");
            case (3, RscMethodHandles.Subscription.Delete):
                return Confirm(new RscVariant(RscType.Uint8, (byte)(_subscriptions.TryRemove((uint)args[0].Value!, out _) ? 0 : (byte)RscDataAccessError.UnvalidSubscription)));
            case (4, RscMethodHandles.VariableBrowse.GetRoots):
                // Each root is the key up to and including its first '/', so "Arp.Plc.Eclr/Main.x"
                // yields "Arp.Plc.Eclr/"; duplicates are removed and the result is sorted
                // ordinally.
                return Confirm(RscServices.Strings(Variables.Keys.Select(k => k[..(k.IndexOf('/') + 1)]).Distinct().Order(StringComparer.Ordinal).ToArray()));
            case (4, RscMethodHandles.VariableBrowse.GetChildren):
                return Confirm(Children((string)args[0].Value!));
            case (5, RscMethodHandles.DataAccess.Read):
                // Same result as DataAccess.Read, but DirectReads is not incremented.
                return Confirm(ReadItems(Names(args[0])));
            default:
                return Fail(UnknownMethodHandle, $"service {h.ServiceHandle} has no method {h.MethodHandle}");
        }
    }

    private static string[] Names(RscVariant list) => list.Items!.Select(v => (string)v.Value!).ToArray();

    /// <summary>
    /// ToArray takes a snapshot of the reversed list: [a, b, c] becomes [c, b, a].
    /// </summary>
    private static IEnumerable<string> DeliveryOrder(List<string> subscribed) => Enumerable.Reverse(subscribed).ToArray();

    /// <summary>The read-back name: the variable path under its component prefix ("Arp.Plc.Eclr/").</summary>
    private static string Qualified(string name) => name.Contains('/') ? name : "Arp.Plc.Eclr/" + name;

    private RscVariant ReadItems(IEnumerable<string> names)
    {
        // Each name becomes a struct of status and value: status 0 with the tagged value, or
        // NotExists with a Void value. A value with no RSC tag throws in Tagged and ends the
        // connection.
        var items = names.Select(name => Variables.TryGetValue(name, out var v)
            ? RscVariant.Struct(new RscVariant(RscType.Uint8, (byte)0), Tagged(v))
            : RscVariant.Struct(new RscVariant(RscType.Uint8, (byte)RscDataAccessError.NotExists), new RscVariant(RscType.Void)));
        return RscVariant.Sequence(new RscDescriptor(RscType.Struct, null, 2), items.ToArray());
    }

    private byte WriteOne(string name, object? value)
    {
        if (!Variables.TryGetValue(name, out var v)) return (byte)RscDataAccessError.NotExists;
        if (!v.Writable) return (byte)RscDataAccessError.NotAuthorized;
        try
        {
            // The incoming value is converted to the stored value's runtime type: for an int
            // variable, 7.6 becomes 8, and "abc" raises FormatException, which is reported as
            // TypeMismatch.
            v.Value = Convert.ChangeType(value, v.Value.GetType(), CultureInfo.InvariantCulture)!;
            return 0;
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            return (byte)RscDataAccessError.TypeMismatch;
        }
    }

    private RscVariant Children(string path)
    {
        var children = new SortedDictionary<string, (string Type, bool HasChildren)>(StringComparer.Ordinal);
        foreach (var (name, v) in Variables)
        {
            string rest;
            // A path ending in '/' selects names under that prefix, and any other path selects
            // names under path plus a dot. For path "Arp.Plc.Eclr/", the name
            // "Arp.Plc.Eclr/Main.x" leaves the rest "Main.x".
            if (path.EndsWith('/') && name.StartsWith(path, StringComparison.Ordinal)) rest = name[path.Length..];
            else if (name.StartsWith(path + ".", StringComparison.Ordinal)) rest = name[(path.Length + 1)..];
            else continue;
            var dot = rest.IndexOf('.');
            // Only the first segment of the rest becomes a child: "Main.x" yields a STRUCT child
            // "Main" that has children, while "x" yields a leaf with the variable's type. A later
            // name with the same segment overwrites the earlier entry.
            children[dot < 0 ? rest : rest[..dot]] = dot < 0 ? (v.TypeName, false) : ("STRUCT", true);
        }
        // The SortedDictionary returns the children sorted ordinally; each is a three-field struct
        // of name, type and whether it has children.
        return RscVariant.Sequence(new RscDescriptor(RscType.Struct, null, 3), children.Select(c => RscVariant.Struct(
            new RscVariant(RscType.Utf8String, c.Key), new RscVariant(RscType.Utf8String, c.Value.Type),
            new RscVariant(RscType.Bool, c.Value.HasChildren))).ToArray());
    }

    /// <summary>
    /// Only these CLR types can be read back, so a value of any other type, such as a byte, makes a
    /// read throw.
    /// </summary>
    private static RscVariant Tagged(Variable v) => v.Value switch
    {
        bool b => new RscVariant(RscType.Bool, b),
        short s => new RscVariant(RscType.Int16, s),
        int i => new RscVariant(RscType.Int32, i),
        float f => new RscVariant(RscType.Real32, f),
        double d => new RscVariant(RscType.Real64, d),
        string s => new RscVariant(RscType.Utf8String, s),
        var other => throw new InvalidOperationException("no RSC type for " + other.GetType()),
    };

    /// <summary>
    /// IEC type names not listed here map to None.
    /// </summary>
    private static RscDataType DataType(string typeName) => typeName switch
    {
        "BOOL" => RscDataType.Boolean,
        "INT" => RscDataType.Int16,
        "DINT" => RscDataType.Int32,
        "REAL" => RscDataType.Float32,
        "LREAL" => RscDataType.Float64,
        "STRING" => RscDataType.IecString,
        _ => RscDataType.None,
    };

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the per-connection loops. Stopping the listener then ends the
        // accept loop, and DropConnections unblocks reads still pending.
        _stop.Cancel();
        _listener.Stop();
        DropConnections();
        // The accept task ends with an exception when cancelled; it is awaited only so the loop is
        // finished before the certificate is disposed.
        try { await _accept; } catch { }
        _certificate?.Dispose();
    }
}
