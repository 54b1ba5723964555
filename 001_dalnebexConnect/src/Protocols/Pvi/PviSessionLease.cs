using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// A client's slot on the shared PVI session (plan §18.4, Topology B). A lease
/// marshals call batches onto the pump and owns its own event queue, so a slow
/// consumer cannot stall any other client. §18.7: every <c>Invoke</c> carries a
/// deadline (default 5 s); deadline expiry is <b>reported</b> to the caller as a
/// <see cref="PviTimeoutException"/> rather than bounding the wait — the blocked
/// work item still completes on the pump, and the existing <c>Pump blocked</c>
/// watchdog is the remedial path (§18.9). A watcher never blocks forever on the
/// pump (§18.3 rule 7).
/// </summary>
public sealed class PviSessionLease : IAsyncDisposable
{
    private readonly PviSessionHost _host;
    /// <summary>
    /// Multiple readers and writers are allowed because Deliver, the drain in MarkReleased and the
    /// consumer can touch the channel from different threads.
    /// </summary>
    private readonly Channel<PviEvent> _events =
        Channel.CreateUnbounded<PviEvent>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
        });
    /// <summary>
    /// Volatile because Deliver and IsReleased may read this on a different thread from the one
    /// that releases the lease.
    /// </summary>
    private volatile bool _released;
    private PviCpuHandle? _cpu;

    internal PviSessionLease(PviSessionHost host, string interfaceId, int generation, bool isDiscovery,
        string cpuName, PviLicenceState licence)
    {
        _host = host;
        InterfaceId = interfaceId;
        Generation = generation;
        IsDiscovery = isDiscovery;
        CpuName = cpuName;
        InitialLicenceState = licence;
    }

    /// <summary>The session this lease was issued for (§18.8 — each lease records its session id).</summary>
    public string InterfaceId { get; }

    /// <summary>The session generation (§18.5) in force when the lease was issued.</summary>
    public int Generation { get; }

    /// <summary>True for a CPU-less discovery session (no owned <see cref="CpuName"/>).</summary>
    public bool IsDiscovery { get; }

    /// <summary>The OPC UA server name this lease drives (empty for a discovery lease).</summary>
    public string CpuName { get; }

    /// <summary>Development-licence snapshot taken when the session was established; live changes arrive as events.</summary>
    public PviLicenceState InitialLicenceState { get; }

    /// <summary>True once the client/server side disposes or the session is destroyed out from under the lease.</summary>
    public bool IsReleased => _released;

    /// <summary>Why the host is faulted, or null while healthy — surfaced as HTTP 503 fault metadata (§18.9).</summary>
    public string? HostError => _host.HostError;

    /// <summary>This client's own OPC UA events, marshalled off the pump; completes when the lease is released.</summary>
    public ChannelReader<PviEvent> Events => _events.Reader;

    /// <summary>This lease's handle to its auto-established CPU; null until ConnectAsync, and cleared on release
    /// (the bubble behind the lease is destroyed). Read on the pump.</summary>
    internal PviCpuHandle? CpuHandleOnThread => _cpu;

    /// <summary>Run a call batch on the single pump thread (FIFO per-client ordering, §18.4 rule 1) with the default deadline.</summary>
    public Task<T> InvokeAsync<T>(Func<IPviApi, T> call, CancellationToken cancellationToken = default,
        TimeSpan? deadline = null) =>
        _host.InvokeForLeaseAsync(this, call, deadline, cancellationToken);

    public Task InvokeAsync(Action<IPviApi> call, CancellationToken cancellationToken = default,
        TimeSpan? deadline = null) =>
        _host.InvokeForLeaseAsync<object?>(this, api =>
        {
            // Returning null lets the action reuse the generic path; the object result is
            // discarded.
            call(api);
            return null;
        }, deadline, cancellationToken);

    /// <summary>Connect this client's own CPU on the pump and remember it for event/write routing and release cleanup.</summary>
    public Task<PviCpuHandle> ConnectCpuAsync(PviCpuConnection connection,
        CancellationToken cancellationToken = default) =>
        InvokeAsync(api =>
        {
            // The check and the assignment run inside the same work item, so a second connect
            // throws and leaves the existing handle in place. If ConnectCpu throws, _cpu stays
            // null and a retry is possible.
            if (_cpu is not null)
                throw new InvalidOperationException($"The server already targets CPU '{CpuName}' — " +
                                                    "the one CPU connection per server is established at bubble creation.");
            var handle = api.ConnectCpu(CpuName, connection);
            _cpu = handle;
            return handle;
        }, cancellationToken);

    // Keep-alive: the client is gone → remove exactly what this client added (§16.4, §18.4), and
    // leave the shared session running for every other client.
    public ValueTask DisposeAsync() => new(_host.ReleaseAsync(this));

    internal void Deliver(PviEvent evt)
    {
        // This check can race with MarkReleased. Once the writer is completed, TryWrite returns
        // false, so a late event is dropped rather than queued.
        if (!_released)
            _events.Writer.TryWrite(evt); // unbounded: never blocks the pump (§18.4 rule 2)
    }

    internal void MarkReleased()
    {
        // Set before the channel completes so that Deliver stops writing as early as possible.
        _released = true;
        // Completing before the drain below means any later TryWrite in Deliver fails. An event
        // that slips past the _released check cannot land after the drain and linger in the queue.
        _events.Writer.TryComplete();
        // Any events still queued for a gone client are no longer deliverable (§18.7) —
        // consumers are signalled by the channel completing, not by a stale event stream.
        while (_events.Reader.TryRead(out _))
        {
        }
    }
}
