using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Keba;

namespace dalnebex.Connect.Workers;

/// <summary>
/// WorkerBase implementation for the KEBA web API.
/// <para/>
/// <b>Lifecycle</b> per attempt: HTTP login (token valid for the returned lifetime), upgrade to a WebSocket
/// carrying the token, then create/add/subscribe one output Topic for read signals and one input Topic for
/// write signals.
/// <para/>
/// <b>Direction</b> is fixed per signal. Input signals live in a separate input Topic and are only written
/// when AllowWebToPlc is set and the interface holds the write seat.
/// <para/>
/// <b>Token refresh</b> happens via the reconnect loop: ProcessAsync requests a restart once the token
/// schedule is due.
/// </summary>
public sealed class KebaWorker : WorkerBase, IDiscoveryCapable
{
    public override string WorkerName => "Keba." + _config.Id;
    public string InterfaceId => _config.Id;

    /// <summary>
    /// Read signal compiled into the output Topic. LocalName is the middleware signal name; LocalType is the
    /// type string used for conversion and registration.
    /// </summary>
    internal readonly record struct ReadSignal(string LocalName, string LocalType);

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<KebaWorker> _logger;
    private readonly WebSocketPump _pump = new();
    private readonly TokenRefreshSchedule _tokenSchedule = new();
    private readonly Dictionary<string, ReadSignal> _readSignals = new();  // wire name -> signal, fixed at connect
    private readonly Dictionary<string, string> _writeWireNames = new();   // middleware name -> wire name
    private DateTime? _connectedSince;
    private int _requestId;
    private bool _writeGateWarned;

    /// <summary>Output (read) Topic name, emitted by the PLC.</summary>
    private string OutputTopic
    {
        get
        {
            var name = _config.Keba?.OutputTopicName;
            return string.IsNullOrEmpty(name) ? "ReadOutput" : name;
        }
    }
    /// <summary>Input (write) Topic name, consumed by the PLC. Null when no input Topic name is configured.</summary>
    internal string? InputTopic
    {
        get
        {
            var s = _config.Keba;
            if (s == null)
            {
                return "WriteInput";
            }
            // A missing Keba block falls back to "WriteInput", but a present block with a blank
            // InputTopicName yields null. In that case no input Topic is created and input signals
            // are never added to a Topic. OutputTopic, by contrast, always falls back to
            // "ReadOutput".
            return !string.IsNullOrWhiteSpace(s.InputTopicName) ? s.InputTopicName.Trim() : null;
        }
    }
    /// <summary>User-configurable connection timeout (1..300 seconds, default 10). Bounds both the HTTP login and the websocket handshake.</summary>
    internal TimeSpan ConnectionTimeout => TimeSpan.FromSeconds(Math.Clamp(_config.Keba?.ConnectionTimeoutSeconds ?? 10.0, 1.0, 300.0));
    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;
    /// <summary>
    /// Write safety gate. Writes reach the PLC only when the interface allows it AND holds the write seat.
    /// </summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;
    /// <summary>
    /// ConnectAsync budget: login (bounded by ConnectionTimeout per HTTP call) + websocket handshake + initial commands.
    /// </summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(Math.Max(20, 2.0 * ConnectionTimeout.TotalSeconds + 5.0));

    /// <summary>
    /// Status details: endpoint, connection time and signal counts.
    /// </summary>
    public override object? StatusDetails
    {
        get
        {
            var s = _config.Keba;
            return s == null ? null : new
            {
                host = s.Host,
                connectedSince = _connectedSince,
                readCount = _readSignals.Count,
                writeCount = _writeWireNames.Count
            };
        }
    }

    public KebaWorker(InterfaceConfig config, SignalStore store, ILogger<KebaWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = _config.Keba ?? throw new Exception("Keba:" + WorkerName + " has no Keba.* block.");
        if (string.IsNullOrWhiteSpace(settings.Host))
        {
            throw new Exception("Keba:" + WorkerName + " is missing Keba.Host.");
        }

        // Disposed on every connect attempt, so the pooled sockets from a failed attempt never accumulate
        // while the worker retries a dead host.
        using var http = new HttpClient { Timeout = ConnectionTimeout };
        (string token, DateTime tokenExpiresUtc) login;
        try
        {
            login = await AuthenticateAsync(http, settings.Host, settings.HttpPort, settings.Username ?? KebaWireProtocol.DefaultUsername, settings.Password ?? KebaWireProtocol.DefaultPassword, ct);
        }
        catch (OperationCanceledException oce) when (!ct.IsCancellationRequested)
        {
            // HttpClient timeouts surface as OperationCanceledException. Re-shape it as TimeoutException so the
            // retry log carries an actionable cause and address.
            throw new TimeoutException("Keba login request to " + KebaWireProtocol.CleanHost(settings.Host) +
                                       ":" + settings.HttpPort +
                                       " timed out and was cancelled after " + ConnectionTimeout.TotalSeconds +
                                       " s. Check Keba.Host and Keba.HttpPort lead the host to the control's " +
                                       "web interface within ConnectionTimeoutSeconds.", oce);
        }
        // Armed right after login, so the session lifetime is measured from the moment the token
        // was issued, not from when the websocket opened.
        _tokenSchedule.Arm(login.tokenExpiresUtc);

        var wsUrl = KebaWireProtocol.BuildWebSocketUrl(settings.Host, settings.WsPort, login.token);
        var ws = new ClientWebSocket();
        // Bounds the websocket handshake with the configured timeout. The linked source also
        // observes the caller's ct; OCE is re-shaped below when only the handshake timeout fired.
        using var wsTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is started after the login, so the handshake gets its own full
        // ConnectionTimeout.
        wsTimeout.CancelAfter(ConnectionTimeout);
        try
        {
            await ws.ConnectAsync(new Uri(wsUrl), wsTimeout.Token);
        }
        catch (Exception ex)
        {
            // The socket is disposed here because it never reaches the pump on this path.
            ws.Dispose();
            ct.ThrowIfCancellationRequested();  // shutting down: let WorkerBase exit instead of retrying
            // The linked source also cancels when ct fires, but ct was checked on the line above.
            // So a cancelled wsTimeout here means the handshake timeout expired.
            var cause = wsTimeout.IsCancellationRequested
                ? "handshake did not complete within ConnectionTimeoutSeconds (" + ConnectionTimeout.TotalSeconds + " s)"
                : ex.Message;
            throw new Exception("Keba WebSocket connect to " + KebaWireProtocol.CleanHost(settings.Host) +
                                ":" + settings.WsPort + " failed: " + cause + ".", ex);
        }
        _pump.Attach(ws);
        _connectedSince = DateTime.UtcNow;
        ClearFault();

        // Compiled before the receive loop starts, because DispatchIncoming looks up _readSignals.
        // The loop is started before any command is sent so that command answers and the first
        // topic data are handled.
        CompileSignals();
        _pump.StartReceiveLoop(DispatchIncoming, Fault, _logger, WorkerName, "websocket");

        await SetupOutputTopicAsync(settings, ct);
        await SetupInputTopicAsync(ct);
        await SendInitialInputsAsync();
        _logger.LogInformation("Keba worker {Name} connected to {Host}: {Reads} read signal(s), {Writes} input signal(s).",
            WorkerName, settings.Host, _readSignals.Count, _writeWireNames.Count);
    }

    /// <summary>Compile seam for tests: runs the signal compilation without opening a websocket.</summary>
    internal void CompileSignalsForTest() => CompileSignals();

    /// <summary>
    /// Registers signals, compiles wire names and subscribes write setters. Signals without an address are
    /// registered only; Input signals join the input Topic.
    /// </summary>
    private void CompileSignals()
    {
        // Store subscriptions are dropped before re-subscribing, so repeated connects do not stack
        // duplicate setter callbacks for the same signal.
        _readSignals.Clear();
        _writeWireNames.Clear();
        ClearStoreSubscriptions();

        foreach (var sig in _config.Signals)
        {
            var localType = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
            // Each connect re-registers every signal with the default for its resolved type.
            _store.Register(sig.Name, localType, KebaWireProtocol.DefaultValue(localType), preserveExisting: false);

            // A signal without an address is still registered in the store but joins neither
            // Topic.
            if (string.IsNullOrWhiteSpace(sig.ProtocolAddress))
            {
                _logger.LogWarning("Keba:{Name} signal '{Signal}' has no ProtocolAddress (variable path); it is registered only and never exchanged.",
                    WorkerName, sig.Name);
                continue;
            }

            if (SignalDirection.IsInput(localType))
            {
                // Several local names may map to the same wire name. SetupInputTopicAsync
                // de-duplicates them when building the Topic.
                _writeWireNames[sig.Name] = sig.ProtocolAddress;
                // Fire-and-forget. SendWriteAsync catches send failures itself, so no exception
                // escapes the store callback.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => { _ = SendWriteAsync(sig.Name, v); }));
            }
            else
            {
                // Keyed by wire name. If two read signals share a ProtocolAddress, the later one
                // replaces the earlier, and only it receives updates.
                _readSignals[sig.ProtocolAddress] = new ReadSignal(sig.Name, localType);
            }
        }
    }

    /// <summary>Creates the output Topic, fills it with the read signals and starts cyclic publishing.</summary>
    private async Task SetupOutputTopicAsync(KebaSettings settings, CancellationToken ct)
    {
        // With no read signals, no output Topic is created, and DisconnectAsync skips the
        // unsubscribe.
        if (_readSignals.Count == 0)
        {
            return;
        }
        await SendCommandAsync("ctp", new KebaCreateTopicArgs { Name = OutputTopic }, ct);
        // The Topic variables are the wire names, which are the same keys DispatchIncoming matches
        // incoming data against.
        var vars = _readSignals.Keys.Select(name => new KebaTopicVariable { Name = name, OnChange = settings.UseOnChange }).ToArray();
        await SendCommandAsync("atp", new KebaAddToTopicArgs { Name = OutputTopic, Vars = vars }, ct);
        // The cycle time is floored at 10 ms, so a configured 0 becomes 10.
        await SendCommandAsync("stp", new KebaSubscribeTopicArgs { Name = OutputTopic, CycleTimeMs = Math.Max(10, settings.CycleTimeMs) }, ct);
    }

    /// <summary>Creates the input Topic and fills it with the input signals.</summary>
    private async Task SetupInputTopicAsync(CancellationToken ct)
    {
        var inputTopic = InputTopic;
        if (inputTopic == null || _writeWireNames.Count == 0)
        {
            return;
        }
        await SendCommandAsync("ctp", new KebaCreateTopicArgs { Name = inputTopic }, ct);
        // Distinct keeps a wire name shared by several local names from being added to the Topic
        // twice.
        var vars = _writeWireNames.Values.Distinct(StringComparer.Ordinal).Select(name => new KebaTopicVariable { Name = name, OnChange = false }).ToArray();
        await SendCommandAsync("atp", new KebaAddToTopicArgs { Name = inputTopic, Vars = vars }, ct);
    }

    /// <summary>
    /// Bootstrap write of the initial input values. No-op without the write gate.
    /// </summary>
    private async Task SendInitialInputsAsync()
    {
        if (_writeWireNames.Count == 0)
        {
            return;
        }
        if (!ShouldWriteToPlc)
        {
            WarnGateOnce();
            return;
        }
        var vars = new List<KebaWriteVariable>();
        foreach (var (local, wire) in _writeWireNames)
        {
            // Signals without an initial value, or with a null one, are left out of the bootstrap
            // write.
            if (_store.TryGetInitialWrite(local, out var value) && value != null)
            {
                vars.Add(new KebaWriteVariable { Name = wire, Value = value });
            }
        }
        if (vars.Count > 0)
        {
            await SendCommandAsync("wrv", new KebaWriteVarsArgs { Vars = vars.ToArray() }, CancellationToken.None);
        }
    }

    /// <summary>Setter callback for Input signals: wrv command, failures logged, never thrown.</summary>
    private async Task SendWriteAsync(string localName, object? value)
    {
        using var operation = BeginWriteOperation();
        // A null operation means the worker or application is stopping. A using on null is allowed
        // and disposes nothing.
        if (operation is null)
        {
            return;  // worker or application stopping: no grace write
        }
        // Only signals compiled as inputs during the current connect are written.
        if (!_writeWireNames.TryGetValue(localName, out var wireName))
        {
            return;
        }
        if (!ShouldWriteToPlc)
        {
            WarnGateOnce();
            return;
        }
        try
        {
            await SendCommandAsync("wrv", new KebaWriteVarsArgs
            {
                Vars = new[] { new KebaWriteVariable { Name = wireName, Value = value! } }
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Keba:{Name} write of signal '{Signal}' failed.", WorkerName, localName);
        }
    }

    /// <summary>One-time warning when writes are configured but the write gate is closed.</summary>
    private void WarnGateOnce()
    {
        if (_writeGateWarned)
        {
            return;
        }
        // Not reset on reconnect, so the warning appears once per worker instance.
        _writeGateWarned = true;
        _logger.LogWarning("Keba:{Name} has Input_ signals but this interface does not hold the write seat; writes are suppressed.", WorkerName);
    }

    private async Task SendCommandAsync(string cmd, object args, CancellationToken ct)
    {
        // Interlocked because store setter callbacks can send writes concurrently with
        // connect-time commands. Request ids keep increasing across reconnects.
        var json = JsonConvert.SerializeObject(new KebaWsCommand { Request = Interlocked.Increment(ref _requestId), Cmd = cmd, Args = args });
        await _pump.SendTextAsync(json, ct);
    }

    /// <summary>
    /// Receive-loop handler. Topic data carries a JSON array in "Data"; command answers carry a "Status".
    /// Malformed frames are ignored without tearing the socket down.
    /// </summary>
    private void DispatchIncoming(string json)
    {
        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch
        {
            return;
        }

        // Checked before Status, so a frame carrying both a Data array and a Status is treated as
        // topic data only.
        if (root["Data"] is JArray)
        {
            var topic = root.ToObject<KebaTopicData>();
            if (topic?.Data == null || topic.Data.Length == 0)
            {
                return;
            }
            var batch = new Dictionary<string, object?>();
            foreach (var v in topic.Data)
            {
                // Names not compiled as read signals are ignored. If a name repeats in one frame,
                // the last value wins in the batch.
                if (!string.IsNullOrEmpty(v.Name) && _readSignals.TryGetValue(v.Name, out var signal))
                {
                    batch[signal.LocalName] = KebaWireProtocol.ConvertIncoming(v.Value, signal.LocalType);
                }
            }
            if (batch.Count > 0)
            {
                // All values from one frame reach the store in a single call.
                _store.SetMany(batch);
            }
            return;
        }

        if (root["Status"] != null)
        {
            var resp = root.ToObject<KebaWsResponse>();
            // Both 0 and 200 count as success; any other status is only logged, never thrown.
            if (resp != null && resp.Status != 200 && resp.Status != 0)
            {
                _logger.LogWarning("Keba:{Name} command response request={Request} status={Status}.", WorkerName, resp.RequestId, resp.Status);
            }
        }
    }

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Faults reported by the receive loop surface here as exceptions, which hand control back
        // to WorkerBase for a reconnect.
        ThrowIfFaulted();
        if (!_pump.IsOpen)
        {
            throw new Exception("Keba:" + WorkerName + " WebSocket not open (" + (_pump.Socket?.State.ToString() ?? "none") + ").");
        }
        MaybeRequestTokenRefresh();
        // The token deadline is checked once per CheckInterval, so a restart can start up to one
        // interval after the deadline.
        await Task.Delay(TokenRefreshSchedule.CheckInterval, ct);
    }

    /// <summary>Restart before the session lifetime lapses (close, re-login, re-subscribe).</summary>
    private void MaybeRequestTokenRefresh()
    {
        if (!_tokenSchedule.IsDue)
        {
            return;
        }
        _logger.LogInformation("Keba:{Name} session lifetime deadline reached; restarting to re-authenticate.", WorkerName);
        RequestRestart();
    }

    protected override async Task DisconnectAsync()
    {
        // Setter callbacks are removed first, so store changes during teardown no longer start
        // writes.
        ClearStoreSubscriptions();
        try
        {
            // utp is sent only when an output Topic was set up. Its failure is swallowed so the
            // socket close below still runs.
            if (_pump.IsOpen && _readSignals.Count > 0)
            {
                await SendCommandAsync("utp", new KebaUnsubscribeTopicArgs { Name = OutputTopic }, CancellationToken.None);
            }
        }
        catch
        {
        }
        await _pump.CloseAsync();
        // Cleared after the close, so a fault raised while the socket shuts down does not carry
        // into the next connect attempt.
        ClearFault();
        _tokenSchedule.Disarm();
        _connectedSince = null;
    }

    /// <summary>
    /// HTTP login with a KebaLoginRequest body. Returns the EffectiveToken and its expiry, derived from
    /// LifetimeSeconds (at least 60 s).
    /// </summary>
    internal static async Task<(string Token, DateTime TokenExpiresUtc)> AuthenticateAsync(HttpClient http, string host, int httpPort, string username, string password, CancellationToken ct)
    {
        var loginUrl = KebaWireProtocol.BuildAuthUrl(host, httpPort);
        var body = JsonConvert.SerializeObject(new KebaLoginRequest { Username = username, Password = password });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(loginUrl, content, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception("Keba login failed (HTTP " + (int)response.StatusCode + ") at /rest/v2/auth.");
        }
        // Read the body as text first so a truncated or empty body is detected below.
        var json = await response.Content.ReadAsStringAsync(ct);
        KebaLoginResponse? login;
        try
        {
            login = JsonConvert.DeserializeObject<KebaLoginResponse>(json);
        }
        catch (JsonException)
        {
            throw new Exception("Keba login at /rest/v2/auth returned HTTP " + (int)response.StatusCode + " with an unparseable JSON body.");
        }
        // An empty or missing token is treated as a failed login even when the HTTP status was
        // successful.
        if (string.IsNullOrEmpty(login?.EffectiveToken))
        {
            throw new Exception("Keba login at /rest/v2/auth returned HTTP " + (int)response.StatusCode + " without EffectiveToken.");
        }
        // The lifetime is floored at 60 s. Example: LifetimeSeconds 0 expires 60 s after login,
        // and 3600 expires one hour after login.
        var tokenExpiresUtc = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(60, login.LifetimeSeconds));
        return (login.EffectiveToken, tokenExpiresUtc);
    }

    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var settings = _config.Keba ?? throw new Exception("Keba:" + WorkerName + " has no Keba.* block.");
        if (string.IsNullOrWhiteSpace(settings.Host))
        {
            throw new Exception("Keba:" + WorkerName + " is missing Keba.Host.");
        }

        // Discovery logs in on its own HttpClient and does not depend on an open websocket
        // session.
        using var http = new HttpClient { Timeout = ConnectionTimeout };
        var (token, _) = await AuthenticateAsync(http, settings.Host, settings.HttpPort, settings.Username ?? KebaWireProtocol.DefaultUsername, settings.Password ?? KebaWireProtocol.DefaultPassword, ct);
        // Browse requests carry the login token using the "Token" authorization scheme.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", token);

        // Entries equal to "none" are removed, and the default root path is used only when nothing
        // remains. Blank or null entries still count here and are skipped in the loop, so a list
        // holding only blanks browses nothing.
        var rootPaths = settings.ImportRootPaths.Where(p => !string.Equals(p?.Trim(), "none", StringComparison.OrdinalIgnoreCase)).ToList();  // "none": no import filter
        if (rootPaths.Count == 0) rootPaths.Add(KebaWireProtocol.DefaultRootPath);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<DiscoveredSignal>();
        foreach (var path in rootPaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            var url = KebaWireProtocol.BuildVariablesUrl(settings.Host, settings.HttpPort, path.Trim(), recursive: true);
            using var resp = await http.GetAsync(url, ct);
            // A failing root path is logged and skipped, so the remaining paths are still browsed.
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Keba:{Name} variable browse '{Path}' returned HTTP {Status}.", WorkerName, path, (int)resp.StatusCode);
                continue;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            var parsed = JsonConvert.DeserializeObject<KebaVariableResponse>(json);
            if (parsed?.Data == null)
            {
                continue;
            }
            foreach (var v in parsed.Data)
            {
                // Names are de-duplicated across root paths by exact ordinal match, and the first
                // occurrence wins.
                if (string.IsNullOrEmpty(v.Name) || !seen.Add(v.Name))
                {
                    continue;
                }
                var kind = KebaWireProtocol.MapKebaTypeToKind(v.Type);
                // Variables whose KEBA type has no mapped kind are not offered for discovery.
                if (kind == null)
                {
                    continue;
                }
                var direction = KebaWireProtocol.InferDirection(v.Name, settings.UsePatternMatching, settings.InputPatterns, settings.OutputPatterns);
                result.Add(ToDiscoveredSignal(v.Name, kind, direction, v.Value));
            }
        }
        return result;
    }

    /// <summary>
    /// Populates the discovery fields (display name, signal kind, direction, browse path) from a KEBA variable name,
    /// classifier result and current value. Every identity is the full dotted backend path. Seam for tests.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string name, string kind, string inferredDirection, object? value) => new DiscoveredSignal
    {
        Name = name,
        DisplayName = DiscoveryContract.LastSegment(name, '.'),
        DataType = kind,
        Direction = DiscoveryContract.NormalizeDirection(inferredDirection),
        BrowsePath = name,
        CurrentValue = value,
        SymbolKey = name,
        ProtocolAddress = name,
    };
}
