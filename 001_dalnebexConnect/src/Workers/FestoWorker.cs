using System.Collections.Concurrent;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Connect.Protocols.Festo.Rsc;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Festo Valve Terminal CPX/CPX-AP per interface over PLCnext RSC. With "UseSubscription" the
/// worker creates a firmware data subscription (HighPerformance first, DirectRead as fallback).
/// Each cycle pending writes are flushed in one batch and the outputs are read.
/// Only one RSC session per process is open at a time.
/// </summary>
public sealed partial class FestoWorker : WorkerBase, IDiscoveryCapable
{
    /// <summary>Process-wide: only one RSC client at a time.</summary>
    private static readonly SemaphoreSlim RscGate = new(1, 1);

    private readonly InterfaceConfig _config;
    private readonly SignalStore _store;
    private readonly ILogger<FestoWorker> _logger;
    /// <summary>
    /// True only while this worker holds RscGate. DisconnectAsync releases the gate once and clears
    /// the flag, so the gate is never released twice.
    /// </summary>
    private bool _ownsRsc;
    // Serializes access to the RSC session.
    private readonly SemaphoreSlim _rscSync = new(1, 1);
    private PlcnextRscClient? _client;
    private uint? _subscriptionId;
    private bool _subscriptionActive;
    /// <summary>
    /// Indexed like the subscription reply. A null entry marks an item that matches no output and
    /// is skipped.
    /// </summary>
    private string[] _subscriptionReadOrder = Array.Empty<string>();
    private string? _activeKind;
    /// <summary>
    /// Set by the first blocked flush, so the write-gate warning is logged only once.
    /// </summary>
    private bool _writeGateWarned;

    // Compiled signal sets
    private sealed record CompiledOutput(string Name, string Address, string LocalType);
    private readonly List<CompiledOutput> _outputs = new();   // read + subscribe
    private readonly Dictionary<string, string> _outputTypeByName = new();
    private readonly Dictionary<string, string> _writeSignals = new(); // store signal -> PLC address
    private string[] _pollAddresses = Array.Empty<string>();    // RSC read/info address order
    /// <summary>
    /// Keyed by signal name, so a newer value replaces a queued one and only the latest value per
    /// signal is written.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _pendingWrites = new();

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    public FestoWorker(InterfaceConfig config, SignalStore store, ILogger<FestoWorker> logger) : base(logger)
    {
        _config = config;
        _store = store;
        _logger = logger;
    }

    public override string WorkerName => $"festo:{_config.Id}";
    public string InterfaceId => _config.Id;

    /// <summary>PLC writes require the web-to-PLC switch and the write seat. Evaluated at flush time.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    private string Mode => _subscriptionActive ? $"subscription({_activeKind})" : "polling";

    internal FestoConnectRequest ConnectRequestForTest => FestoConnectRequest.From(_config.Festo ?? new FestoSettings());

    /// <summary>
    /// Null when the interface has no Festo settings.
    /// </summary>
    public override object? StatusDetails => _config.Festo is { } f
        ? new { host = f.Host, mode = Mode, outputs = _outputs.Count, writes = _writeSignals.Count }
        : null;

    #region Connect

    /// <summary>Covers one subscription cycle plus margin, or the configured connection timeout plus margin,
    /// whichever is larger.</summary>
    protected override TimeSpan ConnectTimeout => TimeSpan.FromSeconds(Math.Max(
        Math.Max(10, (_config.Festo?.SubscriptionCycleMs ?? 0) / 1000 + 15),
        (_config.Festo?.ConnectionTimeoutSeconds ?? 10) + 5));

    /// <summary>Logs in, compiles the signals and sets up the subscription if enabled.</summary>
    protected override async Task ConnectAsync(CancellationToken ct)
    {
        var settings = RequireSettings();
        try
        {
            // Lock order is _rscSync first, then RscGate. DiscoverAsync uses the same order.
            await EnterRscAsync(ct).ConfigureAwait(false);
            try
            {
                // A zero timeout makes a held gate fail the connect at once instead of queueing
                // behind the other session.
                if (!await RscGate.WaitAsync(0, ct).ConfigureAwait(false))
                    throw new Exception($"{WorkerName}: RSC seat busy (another process session active).");
                // Set right after the gate is taken, so the DisconnectAsync in the catch below
                // releases it on any later failure.
                _ownsRsc = true;
                // Must run before SetupSubscriptionAsync, which subscribes _pollAddresses.
                CompileSignals();
                _client = new PlcnextRscClient(_logger);
                await _client.ConnectAsync(FestoConnectRequest.From(settings), settings.Username ?? "admin", settings.Password ?? "admin", ct).ConfigureAwait(false);
                if (settings.UseSubscription && _outputs.Count > 0)
                    await SetupSubscriptionAsync(settings, ct).ConfigureAwait(false);
            }
            finally { _rscSync.Release(); }
            // Runs after _rscSync is released. _client is non-null here because ConnectAsync above
            // completed.
            if (settings.UseSubscription && !_subscriptionActive && _outputs.Count > 0)
                _logger.LogWarning("{Worker}: no subscription available, outputs are polled.", WorkerName);
            var connection = _client.Connection;
            _logger.LogInformation("{Worker}: RSC session open (probe {Probe}, version {Version}, flags {Flags})", WorkerName, connection.VersionProbe, connection.Version, connection.Flags);
            _logger.LogInformation("{Worker}: connected to {Host}:{Port} ({Mode}, {Outputs} outputs, {Writes} writes)", WorkerName, settings.Host, settings.Port, Mode, _outputs.Count, _writeSignals.Count);
        }
        catch (Exception ex)
        {
            // _client is null if the failure came before it was constructed, for example when the
            // gate was busy.
            var handshake = _client?.Connection;
            // The handshake trace is logged only when the probe got a reply but the handshake did
            // not finish.
            if (handshake != null && !handshake.HandshakeCompleted && handshake.HandshakeTrace?.ProbeReply != null)
                _logger.LogWarning("{Worker}: RSC handshake incomplete: {Message}. Trace: {Trace}", WorkerName, DescribeException(ex), handshake.HandshakeTrace.Summary);
            else
                _logger.LogWarning("{Worker}: RSC connect failed: {Message}", WorkerName, DescribeException(ex));
            // Safe here because the inner finally has already released _rscSync, which
            // DisconnectAsync takes again.
            await DisconnectAsync().ConfigureAwait(false);
            // Remote errors are rethrown with the password removed from the message. Other
            // exceptions propagate unchanged.
            if (ex is RscRemoteException re)
                throw RedactedRemote(re);
            throw;
        }
    }

    /// <summary>Creates the PLCnext subscription:
    /// CreateSubscription -> AddVariables(all outputs) -> Subscribe(cycle) -> GetVariableInfos.
    /// Falls back to the DirectRead subscription, then to polling, if either is unavailable.</summary>
    private async Task SetupSubscriptionAsync(FestoSettings settings, CancellationToken ct)
    {
        // HighPerformance is tried first and DirectRead second. If both fail, the method returns
        // without activating anything and outputs are polled.
        foreach (var kind in new[] { RscSubscriptionKind.HighPerformance, RscSubscriptionKind.DirectRead })
        {
            uint? id = null;
            var abort = false;
            // Tracks the call in progress, so a remote failure is logged with the step it happened
            // in.
            var step = "create subscription";
            try
            {
                id = await _client!.CreateSubscriptionAsync((int)kind, ct).ConfigureAwait(false);
                step = "add variables";
                var results = await _client.AddVariablesAsync(id.Value, _pollAddresses, ct).ConfigureAwait(false);
                var accepted = 0;
                for (var i = 0; i < results.Length; i++)
                {
                    if (results[i] == 0) accepted++;
                    else _logger.LogWarning("{Worker}: {Kind} rejects {Address}: {Error}", WorkerName, kind, _pollAddresses[i], (RscDataAccessError)results[i]);
                }
                // Leaving through continue still runs the finally below, which deletes the unused
                // subscription.
                if (accepted == 0) continue;   // this kind unusable → next kind; id cleaned up in finally
                step = "subscribe";
                // The cycle is passed as ms × 1000 with a floor of 10000. For example, 5 ms gives
                // 10000 and 100 ms gives 100000.
                await _client.SubscribeAsync(id.Value, (ulong)Math.Max(10000, settings.SubscriptionCycleMs * 1000L), ct).ConfigureAwait(false);
                // Order in which the subscription delivers its values.
                step = "get variable infos";
                var infos = await _client.GetVariableInfosAsync(id.Value, ct).ConfigureAwait(false);
                // Maps the firmware's delivery order to output names. Reads then index by reply
                // position.
                _subscriptionReadOrder = FestoReadOrder.Remap(infos.Select(i => i.Name).ToArray(), _pollAddresses, _outputs.Select(o => o.Name).ToArray());
                // Assigned before returning, so the finally sees _subscriptionId == id and keeps
                // this subscription.
                _subscriptionId = id;
                _activeKind = kind.ToString();
                _subscriptionActive = true;
                _logger.LogInformation("{Worker}: {Kind} active ({Accepted}/{Total} accepted, cycle {Cycle} ms)", WorkerName, _activeKind, accepted, _outputs.Count, settings.SubscriptionCycleMs);
                return;
            }
            catch (RscRemoteException ex)
            {
                _logger.LogWarning("{Worker}: {Kind} failed: {Error}", WorkerName, kind, ex.DataAccessError is { } error ? $"{step}: {error}" : DescribeException(ex));
                // try next kind; id cleaned up in finally
            }
            catch { abort = true; throw; }  // transport fault: leave subscription id alone, outer disconnect closes the session
            finally
            {
                // Deletes any subscription that was created but not adopted. After a transport
                // fault the delete is skipped, because the session is closed anyway.
                if (!abort && id.HasValue && _subscriptionId != id)
                {
                    // A remote error on delete is ignored so the next kind can still be tried. Any
                    // other exception propagates.
                    try { await _client!.DeleteSubscriptionAsync(id.Value, ct).ConfigureAwait(false); }
                    catch (RscRemoteException) { }
                }
            }
        }
    }

    private FestoSettings RequireSettings()
    {
        var s = _config.Festo ?? throw new Exception($"{WorkerName}: Festo-Settings fehlen.");
        if (string.IsNullOrWhiteSpace(s.Host)) throw new Exception($"{WorkerName}: Host fehlt.");
        return s;
    }

    private async Task EnterRscAsync(CancellationToken ct)
    {
        // Waits at most DefaultQueueTimeout. On timeout it throws a transport exception rather
        // than blocking the caller.
        if (!await _rscSync.WaitAsync(RscConnection.DefaultQueueTimeout, ct).ConfigureAwait(false))
            throw new RscTransportException("RSC-Zugriff ist belegt.", null);
    }

    internal void CompileSignalsForTest() => CompileSignals();
    internal int PendingWriteCount => _pendingWrites.Count;
    internal void FlushWritesForTest(Action<string, object?> write)
    {
        if (_pendingWrites.IsEmpty) return;
        // Blocked writes are discarded here as well, but this path logs no warning.
        if (!ShouldWriteToPlc) { _pendingWrites.Clear(); return; }  // same as FlushWritesAsync
        DrainWrites(write);
    }

    /// <summary>Removes the queued writes and hands each value with its PLC address to the emitter;
    /// stops as soon as the write seat is lost.</summary>
    private void DrainWrites(Action<string, object?> emit)
    {
        // Works on a key snapshot. Signals queued after it stay pending for the next flush.
        foreach (var k in _pendingWrites.Keys.ToArray())
        {
            // Returns at once when the seat is lost. Writes not yet drained stay queued, and the
            // next flush decides whether to send or discard them.
            if (!HasWriteSeat) return;
            // A queued name that has no write address is removed and dropped.
            if (_pendingWrites.TryRemove(k, out var v) && _writeSignals.TryGetValue(k, out var a))
                emit(a, v);
        }
    }

    /// <summary>Compiles signal config (single source) into outputs (read/subscription) and writes.</summary>
    private void CompileSignals()
    {
        // Rebuilds everything on each connect. Store handlers from the previous connect are
        // dropped first, so a signal never enqueues twice.
        _outputs.Clear();
        _outputTypeByName.Clear();
        _writeSignals.Clear();
        _pendingWrites.Clear();
        ClearStoreSubscriptions();
        foreach (var sig in _config.Signals)
        {
            var kind = SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);
            // Every configured signal is registered in the store, even one that is ignored below.
            _store.Register(sig.Name, kind, FestoTypeMap.DefaultValue(kind), false);
            if (string.IsNullOrWhiteSpace(sig.ProtocolAddress))
            {
                _logger.LogWarning("{Worker}: signal '{Signal}' has no type, ignored.", WorkerName, sig.Name);
            }
            else if (SignalDirection.IsInput(kind))
            {
                _writeSignals[sig.Name] = sig.ProtocolAddress;
                // Each store change overwrites this signal's pending value until the next flush.
                StoreUnsubscribes.Add(_store.Subscribe(sig.Name, v => _pendingWrites[sig.Name] = v));
                if (_store.TryGetInitialWrite(sig.Name, out var seeded) && seeded != null)
                    _pendingWrites.TryAdd(sig.Name, seeded);   // never overwrite queued non-null writes
            }
            else
            {
                _outputs.Add(new CompiledOutput(sig.Name, sig.ProtocolAddress, kind));
                _outputTypeByName[sig.Name] = kind;
            }
        }
        // Same order as _outputs, which both the poll reply and the subscription AddVariables
        // results rely on.
        _pollAddresses = _outputs.Select(o => o.Address).ToArray();
    }

    /// <summary>Removes the configured Festo account password from diagnostic text.</summary>
    private string Redact(string message)
    {
        var password = _config.Festo?.Password;
        // string.Replace throws on an empty search string, so a null or empty password leaves the
        // message unchanged.
        return password == null || password.Length == 0 ? message : message.Replace(password, "***", StringComparison.Ordinal);
    }

    /// <summary>Returns a copy of the remote error with the password removed from its message.</summary>
    private RscRemoteException RedactedRemote(RscRemoteException exception)
        => new(exception.Code, Redact(exception.Message), exception.DataAccessError);

    /// <summary>Renders a failure, including the RSC code for remote errors, with the password removed.</summary>
    private string DescribeException(Exception exception)
    {
        var text = exception is RscRemoteException e
            ? $"{exception.GetType().FullName}: 0x{e.Code:X8}  {e.Message}"
            : $"{exception.GetType().FullName}: {exception.Message}";
        return Redact(text);
    }

    #endregion

    #region Process

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        await EnterRscAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client == null) return;
            // A dead session is raised as a transport exception instead of being read from.
            if (!_client.IsAlive)
                throw new RscTransportException("Festo session is no longer alive.", null);
            // Writes are flushed before the read within the same locked cycle.
            await FlushWritesAsync(ct).ConfigureAwait(false);
            await ReadOutputsAsync(ct).ConfigureAwait(false);
        }
        catch (RscRemoteException e) { throw RedactedRemote(e); }
        finally { _rscSync.Release(); }
        // Delays outside the lock, so discovery or disconnect can take the session between cycles.
        // The delay is at least 10 ms.
        await Task.Delay(Math.Max(10, _config.UpdateCycleMs), ct).ConfigureAwait(false);
    }

    /// <summary>Writes pending values in one batch and logs the items the PLC rejects.</summary>
    private async Task FlushWritesAsync(CancellationToken ct)
    {
        if (_client == null || _pendingWrites.IsEmpty) return;
        if (!ShouldWriteToPlc)
        {
            // Cleared rather than held, so these values are never sent later.
            _pendingWrites.Clear();
            if (!_writeGateWarned)
            {
                _writeGateWarned = true;
                _logger.LogWarning("{Worker}: PLC writes blocked (PLC output disabled, this process does not hold the PLC write seat, or the connection is read-only) - pending writes are discarded, never replayed.", WorkerName);
            }
            return;
        }
        var items = new List<RscWriteItem>();
        // Drain may stop early or skip unmapped names, so items can end up empty.
        DrainWrites((addr, val) => items.Add(new RscWriteItem(addr, val)));
        if (items.Count == 0) return;
        // Rejected items are logged, not requeued.
        var codes = await _client.WriteAsync(items, ct).ConfigureAwait(false);
        // codes is indexed like items.
        for (var i = 0; i < codes.Length; i++)
            if (codes[i] != 0) _logger.LogWarning("{Worker}: write {Address} rejected: {Error}", WorkerName, items[i].Address, (RscDataAccessError)codes[i]);
    }

    protected override async Task DisconnectAsync()
    {
        // No timeout and no token: this waits for any in-progress cycle or discovery to finish.
        await _rscSync.WaitAsync().ConfigureAwait(false);
        try
        {
            // Store handlers are detached before the queue is cleared, so no new write is queued
            // for the closing session.
            ClearStoreSubscriptions();
            _pendingWrites.Clear();
            try
            {
                if (_client != null)
                    await _client.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { _logger.LogWarning("{Worker}: RSC close: {Message}", WorkerName, DescribeException(ex)); }
            finally
            {
                // Always reset, even if dispose threw, so the next connect starts from a clean
                // state.
                _client = null;
                _subscriptionId = null;
                _subscriptionActive = false;
                _subscriptionReadOrder = Array.Empty<string>();
                _activeKind = null;
                // Releases the process-wide gate only if this worker took it.
                if (_ownsRsc) { _ownsRsc = false; RscGate.Release(); }
            }
        }
        finally { _rscSync.Release(); }
    }

    #endregion

    #region Discovery

    /// <summary>Browses the whole firmware tree via PLCnext metadata and returns every PDD primitive type mapped onto the signal schema.</summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var settings = RequireSettings();
        await EnterRscAsync(ct).ConfigureAwait(false);
        try
        {
            // When connected, this worker already holds the gate, so browsing reuses the open
            // session instead of opening a second one.
            if (_ownsRsc) { var client = _client; if (client == null || !client.IsAlive) throw new Exception($"{WorkerName} is not connected."); return await BrowseAllAsync(_client!, ct).ConfigureAwait(false); }  // Use the open session of a connected worker
            // A zero wait fails at once if another worker holds the process-wide session.
            if (!await RscGate.WaitAsync(0, ct).ConfigureAwait(false))
                throw new Exception($"{WorkerName}: connect the worker before browsing while another app uses the Festo session.");
            try
            {
                var client = new PlcnextRscClient(_logger);
                try
                {
                    // Login-only (no subscription): probing may never change the PLC's subscription state.
                    await client.ConnectAsync(FestoConnectRequest.From(settings), settings.Username ?? "admin", settings.Password ?? "admin", ct).ConfigureAwait(false);
                    return await BrowseAllAsync(client, ct).ConfigureAwait(false);
                }
                finally { await client.DisposeAsync(); }
            }
            finally { RscGate.Release(); }
        }
        catch (RscRemoteException e) { throw RedactedRemote(e); }
        finally { _rscSync.Release(); }
    }

    /// <summary>Browses every supported primitive, even if this schema does not yet publish it as a signal.</summary>
    private static async Task<List<DiscoveredSignal>> BrowseAllAsync(PlcnextRscClient client, CancellationToken ct)
    {
        var result = new List<DiscoveredSignal>();
        var all = await client.BrowseAsync(ct).ConfigureAwait(false);
        foreach (var v in all)
        {
            // A null kind marks an unsupported type, which is left out of the result.
            var kind = FestoTypeMap.MapTypeName(v.TypeName);
            if (kind != null) result.Add(ToDiscoveredSignal(v.FullPath, kind));   // unsupported types skipped
        }
        return result;
    }

    /// <summary>Maps one browsed variable to a discovery candidate addressed by its full browse path.</summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string fullPath, string kind) => new()
    {
        Name = fullPath,                             // browse path: unique and stable, becomes the signal name
        DisplayName = FestoTypeMap.LeafName(fullPath),   // human label: leaf only ("V4.MODE_OUT" -> "MODE_OUT")
        DataType = kind,                             // primitive kind; "write" directions are resolved by SignalDirection
        Direction = SignalDirection.Read,            // the worker resolves writes from the type by keyword
        BrowsePath = fullPath,
        SymbolKey = fullPath,
        ProtocolAddress = fullPath                  // final address, 1:1 with worker behavior
    };
    #endregion
}
