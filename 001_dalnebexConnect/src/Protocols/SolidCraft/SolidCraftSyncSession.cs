/*
 * Runs one synchronisation session between a SolidCraft instance (or another CAD Live source) and
 * a browser tab. RunAsync loops: it polls the source for design state, feeds each read into a
 * snapshot diff and sends the browser either a pending status, a full snapshot or a delta, with
 * one call in flight at a time. Acknowledged revisions advance LastAppliedRev and clear the diff
 * marks, while failed or unexpected answers fall back to a full snapshot. The launch helpers find
 * a control port or start SolidCraft, share a pending launch with other tabs and accept or reject
 * the document that answers. Public request methods set flags and complete the wake signal so the
 * loop acts at once, and every status change goes through SetStatus, which queues each distinct
 * status for delivery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Protocols.CadLive;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// One SolidCraft instance and its one reader incarnation.
///
/// The source may be SolidCraft's own command path or another CAD Live source; everything after a captured
/// design snapshot is source-independent diff/send logic.
/// </summary>
sealed partial class SolidCraftSyncSession
{
    internal const int MaxConsistencyAttempts = 5;
    internal const string MovedCandidateState = "design-moved-candidate";

    private readonly SolidCraftConnectRequest _request;
    private readonly ISolidCraftBrowser _browser;
    private readonly SolidCraftTimings _timings;
    private readonly ILogger _logger;
    private readonly ICadLiveSource _source;
    private readonly SolidCraftSnapshotDiff _diff = new SolidCraftSnapshotDiff();
    /// <summary>
    /// Completed by the public request methods to cut WaitAsync short; WaitAsync swaps in a fresh
    /// source after it fires, so each completion wakes the loop once.
    /// RunContinuationsAsynchronously keeps the caller of TrySetResult from running the loop's
    /// continuation on its own thread.
    /// </summary>
    private TaskCompletionSource _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile because the public request methods set these from other threads while the loop
    /// reads and clears them.
    /// </summary>
    private volatile bool _resyncRequested;
    private volatile bool _pollNow;
    private string _designId;
    /// <summary>
    /// -1 means nothing read yet, so no real revision can match it and the first poll always reads.
    /// </summary>
    private long _lastRevision = -1;
    /// <summary>
    /// Counter for outgoing snapshot and delta revisions; status-only sends never advance it.
    /// </summary>
    private long _rev;
    private string _lastPath;
    private string _lastName;
    /// <summary>
    /// _needSnapshot: the next data send must be a full snapshot. _needRead: the source must be
    /// read again before its state counts as current.
    /// </summary>
    private bool _needSnapshot = true;
    private bool _needRead = true;
    private bool _terminal;
    private DateTime _nextPollAt = DateTime.MinValue;
    private DateTime _sendNotBefore = DateTime.MinValue;
    /// <summary>
    /// Latest status waiting for delivery; StartNextCall sends it ahead of any snapshot or delta.
    /// </summary>
    private (string state, string detail)? _pendingStatus;
    private JsonObject _movedCandidate;
    private (string state, string detail)? _lastStatus;
    /// <summary>
    /// The one browser call in flight and what it carried; HandleAnswer reads these back to judge
    /// the answer.
    /// </summary>
    private Task<BrowserCallResult> _inflight;
    private SolidCraftSnapshotDiff.SentMark _inflightMark;
    private long _inflightRev;
    private int _inflightContinuityVersion;
    /// <summary>
    /// Continuity tracking: the _continuityRevision/Path/Name fields hold the last read baseline,
    /// _continuity holds the strongest verdict not yet proven by an acknowledged snapshot, and
    /// _continuityVersion counts how often that verdict rose.
    /// </summary>
    private bool _continuitySeen;
    private long _continuityRevision;
    private string _continuityPath;
    private string _continuityName;
    private string _continuity;
    private int _continuityVersion;
    private (string state, string detail)? _inflightStatus;
    private readonly SolidCraftLaunchSupport _launchSupport;
    private readonly string _openFile;
    private bool _launchEvaluated;
    /// <summary>
    /// Pending launch this session holds, possibly started by another session for the same port;
    /// null when there is none.
    /// </summary>
    private SolidCraftPendingLaunch _launch;
    private int _port;
    private string _portSource = SolidCraftPortSources.Default;
    private bool _launchedByUs;
    /// <summary>
    /// Once set, PrepareLaunchAsync probes only this port and never discovers or launches again.
    /// </summary>
    private int? _pinnedPort;
    private bool _ownLaunch;
    private bool _awaitingReady;
    private bool _launchAuthRejected;
    /// <summary>
    /// Status that LostApp restores instead of a generic offline message when the app goes away.
    /// </summary>
    private (string state, string detail)? _sticky;
    /// <summary>
    /// Document accepted under an own launch with no file; later matches prefer it over the
    /// request's design.
    /// </summary>
    private string _acceptedDesign;
    private readonly SolidCraftIdentityStore _identityStore;
    private string _lastDocumentId;
    private bool _instanceReplaced;
    private volatile bool _identityAnswered;
    private volatile bool _identityResetRequested;

    /// <summary>
    /// A new session waits for the browser until the first status or data changes it.
    /// </summary>
    public string State { get; private set; } = SolidCraftStates.AwaitingBrowser;
    public string Detail { get; private set; } = "";

    public SolidCraftSyncSession(string id, SolidCraftConnectRequest request, ISolidCraftBrowser browser,
        SolidCraftTimings timings, System.Func<int, string> tokenReader, ILogger logger,
        SolidCraftLaunchSupport launchSupport = null, SolidCraftIdentityStore identityStore = null,
        ICadLiveSource source = null)
    {
        Id = id;
        // The same store instance goes to the default source, so MovedCandidate and the source
        // look up the same identities.
        _identityStore = identityStore ?? new SolidCraftIdentityStore();
        _request = request;
        _port = request.Port;
        _browser = browser;
        _timings = timings;
        _logger = logger;
        _source = source ?? new SolidCraftSource(tokenReader, _identityStore, logger, id);
        _launchSupport = launchSupport;
        // Without launch support _openFile stays null, which SamePath treats as no file.
        if (launchSupport != null)
            _openFile = launchSupport.Launcher.ValidateOpenFile(request.OpenFile);
    }

    public string Id { get; }
    public int Port => _port;
    public string PortSource => _portSource;
    internal long OwnerGeneration => _request.OwnerGeneration;
    internal string TabId => _request.TabId;
    internal long ConnectionId => _request.ConnectionId;
    internal long Incarnation => _request.Incarnation;
    internal long BrowserIncarnation => _request.BrowserIncarnation;
    /// <summary>
    /// Non-null only while connected through a SolidCraftSource that holds a non-empty token; any
    /// other source never exposes an endpoint.
    /// </summary>
    internal SolidCraftLiveEndpoint LiveEndpoint =>
        State == SolidCraftStates.Connected && _source is SolidCraftSource { ConnectedToken: { Length: > 0 } token }
            ? new SolidCraftLiveEndpoint(_port, token) : null;
    public long LastAppliedRev { get; private set; }

    /// <summary>
    /// Atomic 64-bit read for callers on other threads.
    /// </summary>
    public long LastReadRevision => Interlocked.Read(ref _lastRevision);
    /// <summary>Control-channel requests since this session's socket opened.</summary>
    public long ControlRequests => (_source as SolidCraftSource)?.RequestCount ?? 0;
    /// <summary>Method → count, from the socket layer's own counters.</summary>
    public IReadOnlyDictionary<string, int> ControlRequestsByMethod =>
        (_source as SolidCraftSource)?.RequestsByMethod ?? new Dictionary<string, int>();
    /// <summary>How many full export round trips this source performed.</summary>
    public int ExportCount => (_source as SolidCraftSource)?.ExportCount ?? 0;
    /// <summary>Best-effort identity persistence attempts.</summary>
    public int MetadataWrites => (_source as SolidCraftSource)?.MetadataWrites ?? 0;
    /// <summary>
    /// These diagnostics report zero, empty or null when the source is not a SolidCraftSource.
    /// </summary>
    internal SolidCraftBodyIdentity Identity => (_source as SolidCraftSource)?.Identity;

    public void ResolveIdentity(string name, string uuid)
    {
        // Forwards the answer first, then flags an immediate poll and completes the wake signal so
        // the loop's WaitAsync returns and the next iteration polls.
        _source.ResolveIdentity(name, uuid);
        _identityAnswered = true;
        _pollNow = true;
        _wake.TrySetResult();
    }

    public void RequestIdentityReset()
    {
        // Only records the request and wakes the loop; nothing is reset on the calling thread.
        _identityResetRequested = true;
        _pollNow = true;
        _wake.TrySetResult();
    }

    /// <summary>Force a full snapshot on the next send, even if the content is unchanged.</summary>
    public void RequestResync()
    {
        // PollCadLiveAsync turns this flag into _needSnapshot after a successful read; until then
        // it also defeats the unchanged-revision shortcut.
        _resyncRequested = true;
        _pollNow = true;
        _wake.TrySetResult();
    }

    /// <summary>
    /// Each iteration checks browser support, handles a finished answer, stops once terminal work
    /// is drained, polls when due, starts a send when idle, then waits. Answers come before the
    /// poll so a failure's _needSnapshot reaches the read context, and the send comes after the
    /// poll so it carries the freshest diff.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Checked on every iteration: sources other than Rest need CadLive support in the
                // browser, otherwise the session ends as BrowserTooOld.
                if (_source.Source != SolidCraftSources.Rest &&
                    !_browser.SupportsCadLive(_request.BrowserIncarnation, _request.ConnectionId))
                {
                    State = SolidCraftStates.BrowserTooOld;
                    Detail = SolidCraftMessages.BrowserTooOld;
                    return;
                }

                // Only awaited once already complete, so the loop never blocks on the browser;
                // WaitAsync includes the in-flight task among its wake conditions.
                if (_inflight is { IsCompleted: true })
                {
                    var answer = await _inflight.ConfigureAwait(false);
                    // HandleAnswer returns false only when the tab is gone or the page cannot take
                    // property updates.
                    if (!HandleAnswer(answer)) return;
                }

                // A terminal session keeps looping until its in-flight call and last status are
                // delivered, so a final state such as DesignCanceled still reaches the browser.
                if (_terminal && _inflight == null && _pendingStatus == null) return;

                var now = DateTime.UtcNow;
                if (!_terminal && (now >= _nextPollAt || _pollNow))
                {
                    _pollNow = false;
                    // The next poll is scheduled before polling; a failing poll may move it to
                    // AppRetry from now.
                    _nextPollAt = now + _timings.Poll;
                    await PollAsync(ct).ConfigureAwait(false);
                }

                // One call at a time; _sendNotBefore holds sends back after a pause, a failed call
                // or a deferred answer.
                if (_inflight == null && DateTime.UtcNow >= _sendNotBefore) StartNextCall(ct);

                await WaitAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            // Any other exception ends the session as Offline with the exception message as
            // detail.
            _logger.LogError(ex, "SolidCraft-Versuch {Id} abgebrochen", Id);
            State = SolidCraftStates.Offline;
            Detail = ex.Message;
        }
        finally
        {
            // The source is disposed on every exit path, including cancellation and errors.
            _source.Dispose();
            // A cancelled session falls back to waiting for the browser unless it ended on a diagnostic worth keeping.
            if (ct.IsCancellationRequested &&
                State is not (SolidCraftStates.AwaitingBrowser or SolidCraftStates.DesignCanceled
                    or SolidCraftStates.DesignMovedCandidate))
                State = SolidCraftStates.AwaitingBrowser;
        }
    }

    /// <summary>
    /// Connects when needed, inspects the document, rejects a different document, skips unchanged
    /// revisions, then reads, updates the diff and bookkeeping, reports Connected and writes
    /// identity. Source failures arrive as CadLiveException and set status plus a retry time.
    /// </summary>
    private async Task PollCadLiveAsync(CancellationToken ct)
    {
        try
        {
            if (!_source.IsConnected)
            {
                await _source.ConnectAsync(_port, (int)_timings.ConnectTimeout.TotalMilliseconds,
                    (int)_timings.ResponseTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
                // A fresh connection knows nothing about this reader, so both a read and a full
                // snapshot are required.
                _needRead = _needSnapshot = true;
            }
            var opening = await _source.InspectAsync(ct).ConfigureAwait(false);
            // Document id comes from the id property, else the path, else the name.
            var documentId = opening.TryGetProperty(SolidCraftWire.PropertyId, out var outerId)
                ? outerId.GetString()
                : SolidCraftDesignState.ReadPath(opening) ?? SolidCraftDesignState.ReadName(opening);
            var expectedDocument = _designId ?? _request.Design;
            // Once a document is known or requested, any other one ends the session: e.g.
            // requested "A.sc" but the instance answers "B.sc" throws DesignCanceled, and the
            // catch closes the source and goes terminal.
            if (expectedDocument != null && expectedDocument != documentId)
                throw new CadLiveException(SolidCraftStates.DesignCanceled, SolidCraftMessages.DesignSwitched);
            _designId ??= documentId;

            // One cheap number decides whether any read is needed: bodies and document cannot change without
            // the document revision counter moving. A counter that went back demands a fresh snapshot.
            var revision = SolidCraftDesignState.ReadRevision(opening);
            // Example: last revision 12, inspected 12, no read or resync pending, so the poll
            // returns without reading. Inspected 11 means the counter went back, so the read below
            // also produces a snapshot.
            if (!_needRead && !_resyncRequested && revision == _lastRevision) return;
            if (revision < _lastRevision) _needSnapshot = true;

            var read = await ReadAsync(opening, null, ct).ConfigureAwait(false);
            var state = read.State;
            // A null state is not usable; _needRead stays set so the next poll retries, and the
            // status is left as it was.
            if (state == null)
            {
                _needRead = true;
                return;
            }

            // Continuity is judged before the diff changes so an instance replacement reported by
            // ReadAsync is consumed with this read.
            NoteContinuity(state);
            _diff.Update(state);
            _lastRevision = state.Revision;
            _lastPath = state.Path;
            _lastName = state.Name;
            _needRead = false;
            // A resync becomes a snapshot only after a read succeeded, so a failed read keeps the
            // request pending.
            if (_resyncRequested) { _needSnapshot = true; _resyncRequested = false; }
            SetStatus(SolidCraftStates.Connected, SolidCraftMessages.Connected);
            // Runs after Connected is set; a written revision replaces _lastRevision and the
            // continuity revision.
            await WriteIdentityAsync(state, read.Closing, ct).ConfigureAwait(false);
        }
        catch (CadLiveException ex)
        {
            // The exception carries the status to show; any read error demands a new read.
            SetStatus(ex.Status, ex.Message);
            _needRead = true;
            // A lost reader demands a fresh snapshot; a still-connected source keeps its summaries.
            if (!_source.IsConnected)
                _needSnapshot = true;
            // A switched document ends the session: the source closes and the loop only drains the
            // final status.
            if (ex.Code == SolidCraftStates.DesignCanceled)
            {
                _source.Close();
                _terminal = true;
            }
            _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
        }
    }

    /// <summary>
    /// Verdict: Replaced if the source reported a replaced instance, the revision went back, or the
    /// revision is equal but path or name differ ignoring case; Authoritative on the first read;
    /// Guarded otherwise. Example: last rev 8 at "a.sc", now rev 8 at "b.sc" gives Replaced; rev 9
    /// gives Guarded.
    /// </summary>
    private void NoteContinuity(CadDesignState state)
    {
        var verdict = _instanceReplaced ? SolidCraftWire.ContinuityReplaced
            : !_continuitySeen ? SolidCraftWire.ContinuityAuthoritative
            : state.Revision < _continuityRevision ? SolidCraftWire.ContinuityReplaced
            : state.Revision == _continuityRevision &&
              (!string.Equals(state.Path, _continuityPath, StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(state.Name, _continuityName, StringComparison.OrdinalIgnoreCase))
                ? SolidCraftWire.ContinuityReplaced : SolidCraftWire.ContinuityGuarded;
        if (_instanceReplaced)
        {
            _instanceReplaced = false;
            // The replacement flag is consumed once and forces a full snapshot.
            _needSnapshot = true;
        }
        // The pending verdict only rises (Replaced 2, Authoritative 1, Guarded or null 0); e.g.
        // Authoritative stays when Guarded arrives. Each rise bumps the version, and only an
        // acknowledged snapshot clears it in HandleAnswer.
        if (ContinuityRank(verdict) > ContinuityRank(_continuity))
        {
            _continuity = verdict;
            _continuityVersion++;
        }
        _continuitySeen = true;
        _continuityRevision = state.Revision;
        _continuityPath = state.Path;
        _continuityName = state.Name;
    }

    /// <summary>
    /// Unknown verdicts rank with Guarded at 0.
    /// </summary>
    private static int ContinuityRank(string verdict) =>
        verdict == SolidCraftWire.ContinuityReplaced ? 2 : verdict == SolidCraftWire.ContinuityAuthoritative ? 1 : 0;

    /// <summary>
    /// Connects to the port and accepts the answering document. A login rejection during launch keeps the
    /// start attempt going; outside launch it ends the session.
    /// </summary>
    private async Task<bool> ConnectAsync(CancellationToken ct)
    {
        // Returns whether the answering document was accepted; exceptions other than
        // SolidCraftAuthException propagate to the caller.
        JsonElement inspect;
        try
        {
            await _source.ConnectAsync(_port, (int)_timings.ConnectTimeout.TotalMilliseconds,
                (int)_timings.ResponseTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            inspect = await _source.InspectAsync(ct).ConfigureAwait(false);
        }
        catch (SolidCraftAuthException ex) when (InStartPhase)
        {
            // During launch the port can belong to another product, or SolidCraft is not ready yet: keep
            // waiting. Outside launch, a login rejection is a definite terminal state.
            _launchAuthRejected = true;
            // The source closes and the session shows Launching with a retry; LaunchExpired reads
            // _launchAuthRejected to turn a timeout into DesignCanceled.
            _source.Close();
            SetStarting();
            _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
            _logger.LogDebug("SolidCraft-Port {Id} verworfen: {Message}", Id, ex.Message);
            return false;
        }
        catch (SolidCraftAuthException ex)
        {
            // Outside the start phase a login rejection is terminal.
            SetStatus(SolidCraftStates.DesignCanceled, ex.Message);
            _terminal = true;
            return false;
        }
        return AcceptDesign(inspect);
    }

    /// <summary>True while a launch is pending and not yet ended.</summary>
    private bool InStartPhase =>
        _launch is { Ended: false };

    /// <summary>True when the answering document is the one this session must show.</summary>
    private bool AcceptDesign(JsonElement inspect)
    {
        // A successful inspect clears any earlier login rejection.
        _launchAuthRejected = false;
        var name = SolidCraftDesignState.ReadName(inspect);
        var path = SolidCraftDesignState.ReadPath(inspect);

        // While our named start is the pending launch, until this exact file loads or the start time window
        // expires, an already-running app may answer with another document. Do not rebind to it: that could
        // consume this tab behind the user's back.
        var ownLaunchOtherDocument = false;
        // Our own launch with a file accepts only that file, compared by full path ignoring case;
        // any other document keeps the start waiting without closing the source.
        if (InStartPhase && _ownLaunch && _launch.OpenFile is { } wanted && !SamePath(path, wanted))
        {
            _awaitingReady = true;
            SetStarting();
            return false;
        }
        else if (InStartPhase && _ownLaunch && _launch.OpenFile == null)
            ownLaunchOtherDocument = true;

        // A document accepted earlier under an own launch takes priority over the request's
        // design.
        var wantedDesign = _acceptedDesign ?? _request.Design;
        if (!ownLaunchOtherDocument && wantedDesign != null && !DesignMatches(wantedDesign, name, path))
        {
            // Card 140: before giving up, look for a document this instance already has open that THIS tab also
            // knows (the hint carries the keys it last saw).
            if (_acceptedDesign == null && _request.DesignIsHint && MovedCandidate(inspect, wantedDesign) is { } candidate)
            {
                // Do not switch on the name match: valid SolidCraft documents can share a name.
                _movedCandidate = candidate;
                // The candidate stays in _movedCandidate so StartNextCall can attach it to this
                // status; the session then goes terminal.
                SetStatus(SolidCraftStates.DesignMovedCandidate,
                    $"SolidCraft-Port {_port} hat {DescribeDesign(name, path)}; der Name passt zu "
                    + $"{wantedDesign}, aber die o. g. Bodies und Maße passen dazu ({candidate["matchingBodies"]}/"
                    + $"{candidate["openBodies"]} Bodies)");
                _source.Close();
                _terminal = true;
                // Only an own launch still in its start phase is ended in launch support; another
                // session's launch is merely dropped here.
                if (InStartPhase && _ownLaunch) _launchSupport.EndLaunch(_launch);
                _launch = null;
                _awaitingReady = false;
                return false;
            }
            SetStatus(SolidCraftStates.DesignCanceled,
                $"SolidCraft-Port {_port} hat {DescribeDesign(name, path)}, erwartet war {wantedDesign}");
            _source.Close();
            _terminal = true;
            if (InStartPhase && _ownLaunch) _launchSupport.EndLaunch(_launch);
            _launch = null;
            _awaitingReady = false;
            return false;
        }
        // Remembers what the own launch opened, so a later reconnect must match that document.
        if (ownLaunchOtherDocument) _acceptedDesign = path ?? name;
        if (_launch != null)
        {
            // Accepting a document ends the pending launch.
            _launchSupport.EndLaunch(_launch);
            _launch = null;
        }
        _awaitingReady = false;
        _sticky = null;
        // The design id is set only once and never changes for this session.
        _designId ??= _request.Design ?? path ?? name;
        _needSnapshot = true;
        _needRead = true;
        // Resetting to -1 guarantees the next poll reads instead of taking the unchanged-revision
        // shortcut.
        Interlocked.Exchange(ref _lastRevision, -1);
        // Pinning makes later launch preparation probe only this port.
        _pinnedPort = _port;
        SetStatus(SolidCraftStates.Connected, DescribeDesign(name, path));
        return true;
    }

    /// <summary>
    /// Finds a listening control port or decides whether to start SolidCraft; false means wait for the next poll.
    /// </summary>
    private async Task<bool> PrepareLaunchAsync(CancellationToken ct)
    {
        // Order: adopt a shared launch, handle expiry, use the pinned port, probe the requested
        // port, try discovery, keep waiting during a start, wait for an instance without control
        // port, and decide about launching only on the first evaluation. True means proceed to
        // connect; false means wait for the next poll.
        var support = _launchSupport;
        var now = support.Time.GetUtcNow();
        // Adopts a launch another session began for this port; it counts as ours when both name
        // the same file or both have none.
        if (_launch == null && support.GetLaunch(_request.Port, now) is { } owned)
        {
            _launch = owned;
            _ownLaunch = SamePath(owned.OpenFile, _openFile) || (owned.OpenFile == null && _openFile == null);
            _launchedByUs |= _ownLaunch;
        }
        if (LaunchExpired()) return false;
        var first = !_launchEvaluated;
        _launchEvaluated = true;

        // A pinned port is the only candidate; if it no longer answers the session goes offline
        // and retries, without discovery or launch.
        if (_pinnedPort is { } pinned)
        {
            if (await support.ProbePort(pinned, ct).ConfigureAwait(false))
            {
                _port = pinned;
                return true;
            }
            SetStatus(SolidCraftStates.Offline, $"SolidCraft hört nicht mehr auf Port {pinned}");
            _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
            return false;
        }

        if (await support.ProbePort(_request.Port, ct).ConfigureAwait(false))
        {
            _port = _request.Port;
            // Marked Discovered when the answering instance came from our launch, otherwise
            // Default.
            _portSource = _launchedByUs ? SolidCraftPortSources.Discovered : SolidCraftPortSources.Default;
            return true;
        }

        // Discovery is skipped while a launch is starting; a found port must differ from the
        // requested one and answer a probe, then it is pinned and any sticky status is cleared.
        var discovered = InStartPhase ? null : support.Launcher.DiscoverPort();
        if (discovered is { } foundPort && foundPort != _request.Port &&
            await support.ProbePort(foundPort, ct).ConfigureAwait(false))
        {
            _port = foundPort;
            _portSource = SolidCraftPortSources.Discovered;
            _pinnedPort = foundPort;
            _sticky = null;
            _logger.LogInformation("SolidCraft entdeckt Port {Port}", foundPort);
            return true;
        }

        if (InStartPhase) return Retry(SetStarting);
        // SolidCraft may already run without a control port; wait instead of starting another instance.
        if (_launch == null && support.Launcher.IsSolidCraftRunningWithoutControlPort())
            return Retry(() => Stick(SolidCraftStates.Offline, SolidCraftMessages.AnotherOpenStarting));
        // After the first evaluation no further launch decision is made; the caller proceeds.
        if (!first) return true;

        var (outcome, detail) = support.Launcher.DecideForClosedPort(
            true, _request.OwnerOrigin, support.ConfiguredExe);
        var port = _request.Port;
        switch (outcome)
        {
            case LaunchOutcome.NotLocal:
                // The port number fills both placeholders of the template.
                return Retry(() => Stick(SolidCraftStates.OpenInSolidCraft, string.Format(CultureInfo.CurrentCulture,
                    SolidCraftMessages.NoControlPortTemplate, port, port)));
            case LaunchOutcome.ExeNotFound:
                // The configured-exe line appears only when an exe is configured; both standard
                // install paths are always listed.
                return Retry(() => Stick(SolidCraftStates.Offline, SolidCraftMessages.ExeNotFound
                    + (string.IsNullOrWhiteSpace(support.ConfiguredExe) ? "" : $"\r\n" + SolidCraftMessages.ExeConfiguredTemplate + support.ConfiguredExe + ")")
                    + $"\r\n" + SolidCraftMessages.InstallPathsTemplate + support.Launcher.DefaultExePath + "\r\n" + support.Launcher.ProgramFilesExePath));
            case LaunchOutcome.Start:
                // Null means another session already began a launch for this port; this one adopts
                // it and waits.
                var pending = support.TryBeginLaunch(port, _openFile, now);
                if (pending == null)
                {
                    // Card 179: another tab started first - launch once, then wait on its port.
                    _launch = support.GetLaunch(port, now);
                    _ownLaunch = _launch != null && (SamePath(_launch.OpenFile, _openFile) || (_launch.OpenFile == null && _openFile == null));
                    _launchedByUs |= _ownLaunch;
                    return Retry(SetStarting);
                }
                // TryStart returns an error text or null; on error the reserved launch is released
                // for others before going offline.
                var error = support.Launcher.TryStart(detail, port, _openFile);
                if (error != null)
                {
                    support.EndLaunch(pending);
                    return Retry(() => Stick(SolidCraftStates.Offline, error));
                }
                _launch = pending;
                _ownLaunch = true;
                _launchedByUs = true;
                return Retry(SetStarting);
            default:
                return true;
        }
    }

    /// <summary>
    /// Runs the status action, schedules the retry and returns false, so callers can write "return
    /// Retry(...)".
    /// </summary>
    private bool Retry(Action status)
    {
        status();
        _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
        return false;
    }

    /// <summary>
    /// The status survives LostApp until a discovered port or an accepted document clears it.
    /// </summary>
    private void Stick(string state, string detail)
    {
        _sticky = (state, detail);
        SetStatus(state, detail);
    }

    private void SetStarting()
    {
        var state = SolidCraftStates.Launching;
        var opening = _launch?.OpenFile;
        var detail = opening == null
            ? $"Starte SolidCraft (Port {_port})…"
            : $"Starte SolidCraft (Port {_port}) mit {opening}…";
        SetStatus(state, detail);
    }

    /// <summary>
    /// True only when this call ended an expired launch; an already ended launch is dropped with
    /// false.
    /// </summary>
    private bool LaunchExpired()
    {
        if (_launch is not { } launch || _launchSupport is not { } support) return false;
        if (launch.Ended) { _launch = null; return false; }
        if (!launch.IsExpired(support.Time.GetUtcNow())) return false;

        // Card 179: time out; do NOT kill the process (another tab waiting on the same instance
        // becomes a mystery shutdown) - only end this attempt and stay offline.
        support.EndLaunch(launch);
        _launch = null;
        _awaitingReady = false;
        _source.Close();
        _needRead = true;
        _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
        if (_launchAuthRejected)
        {
            SetStatus(SolidCraftStates.DesignCanceled,
                $"SolidCraft-Port {_port} wartet auf einen Login-Token; die zugehörige Installation antwortet nicht");
            _terminal = true;
            return true;
        }
        // Seconds are printed without decimals, e.g. 45.6 becomes "46".
        Stick(SolidCraftStates.Offline, $"SolidCraft startet nicht in {_timings.LaunchDeadline.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} Sekunden. "
            + SolidCraftMessages.LaunchNotStarted);
        return true;
    }

    /// <summary>
    /// The instance is up but doesn't show the wanted document. Propose its open document only when a strict
    /// majority of its bodies carry identities the browser's hint keys already know.
    /// </summary>
    private JsonObject MovedCandidate(JsonElement inspect, string oldPath)
    {
        if (_request.HintKeys is not { Count: > 0 }) return null;
        // Body names are deduplicated ordinally, so duplicate names count once.
        var open = SolidCraftDesignState.ReadInspectBodyNames(inspect).Distinct(StringComparer.Ordinal).ToList();
        if (open.Count == 0) return null;

        var openPath = SolidCraftDesignState.ReadPath(inspect);
        // Identity comes from the store by path, else is derived from the inspect answer.
        var identity = (openPath is not null ? _identityStore.Get(openPath) : null)
            ?? SolidCraftBodyIdentity.FromInspect(inspect, null, null).Item1;
        if (identity is null) return null;
        var hints = new HashSet<string>(_request.HintKeys, StringComparer.OrdinalIgnoreCase);
        // Only known hint keys count; new or orphaned body identities count as non-matches.
        var matching = open.Select(identity.UuidOf).Count(uuid => uuid is not null && !identity.IsOrphaned(uuid) && hints.Contains(uuid));
        if (matching == 0 || matching * 2 < open.Count) return null;
        // This object travels with the DesignMovedCandidate status in StartNextCall.
        return new JsonObject
        {
            ["expectedPath"] = oldPath,
            ["candidatePath"] = openPath,
            ["candidateName"] = SolidCraftDesignState.ReadName(inspect),
            ["matchingBodies"] = matching,
            ["openBodies"] = open.Count
        };
    }

    /// <summary>
    /// Null on either side never matches; paths compare after GetFullPath, ignoring case, and paths
    /// it rejects never match.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (a == null || b == null) return false;
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// Passes the continuity baseline and whether a full read is wanted; a reported instance
    /// replacement is OR-ed in until NoteContinuity consumes it, even when the read yields no
    /// state.
    /// </summary>
    private async Task<CadReadResult> ReadAsync(JsonElement opening, string documentId, CancellationToken ct)
    {
        var result = await _source.ReadStateAsync(opening, documentId,
            new CadReadContext(_continuitySeen, _continuityRevision, _continuityPath, _continuityName,
                _needSnapshot || _resyncRequested || _needRead), ct).ConfigureAwait(false);
        _instanceReplaced |= result.InstanceReplaced;
        return result;
    }

    private Task<string> ReadDocumentIdAsync(CancellationToken ct) => _source.ReadDocumentIdAsync(ct);

    private async Task WriteIdentityAsync(CadDesignState state, System.Text.Json.JsonElement closing,
        CancellationToken ct)
    {
        // Null means nothing was written and both revisions stay as they were.
        if (await _source.WriteIdentityAsync(state, closing, ct).ConfigureAwait(false) is { } written)
            _lastRevision = _continuityRevision = written;
    }

    /// <summary>
    /// On a command failure only the status changes and false is returned; on success continuity is
    /// forgotten so the next read is Authoritative, and a read plus snapshot follow.
    /// </summary>
    private async Task<bool> ResetIdentityAsync(CancellationToken ct)
    {
        try { await _source.ResetIdentityAsync(ct).ConfigureAwait(false); }
        catch (SolidCraftCommandException ex) { SetStatus(SolidCraftStates.Offline, ex.Message); return false; }
        _continuitySeen = false;
        _needRead = _needSnapshot = true;
        return true;
    }

    /// <summary>
    /// Status precedence: Launching during a start, else the sticky status, else Offline with the
    /// given detail.
    /// </summary>
    private void LostApp(string detail)
    {
        _source.Close();
        _needRead = true;
        _awaitingReady = false;
        if (InStartPhase) SetStarting();
        else if (_sticky is { } sticky) SetStatus(sticky.state, sticky.detail);
        else SetStatus(SolidCraftStates.Offline, detail);
        _nextPollAt = DateTime.UtcNow + _timings.AppRetry;
    }

    /// <summary>
    /// WaitAsync uses this to wake at _sendNotBefore when a status or data change is waiting.
    /// </summary>
    private bool HasSomethingToSend =>
        _pendingStatus != null || (!_terminal && _diff.Current != null && (_needSnapshot || _diff.HasChanges));

    /// <summary>
    /// A queued status beats data. Data needs a current diff and connection, and for
    /// non-SolidCraftSource sources a completed read. Example with LastAppliedRev 4 and _rev 5: a
    /// delta sends revision 6 on base 4, a snapshot revision 6 on base 0, a status revision 4 on
    /// base 4.
    /// </summary>
    private void StartNextCall(CancellationToken ct)
    {
        JsonObject wire;
        SolidCraftSnapshotDiff.SentMark mark = null;
        long revision;
        (string state, string detail)? statusOnly = null;
        if (_pendingStatus is { } pending)
        {
            statusOnly = pending;
            // Taken off the queue here; a Paused answer puts it back unless a newer status was
            // queued meanwhile.
            _pendingStatus = null;
            wire = new JsonObject
            {
                [SolidCraftWire.Version] = SolidCraftWire.ProtocolVersion,
                [SolidCraftWire.Status] = pending.state,
                [SolidCraftWire.StatusDetail] = pending.detail,
                [SolidCraftWire.Port] = _port,
                [SolidCraftWire.PortSource] = _portSource
            };
            // card 185: deliver the candidate only with the non-change decision it explains.
            if (pending.state == SolidCraftStates.DesignMovedCandidate && _movedCandidate != null)
                wire[SolidCraftWire.MovedCandidate] = _movedCandidate.DeepClone();
            revision = LastAppliedRev;   // a status-only update re-targets this document; it adds no revision
        }
        else
        {
            // && binds tighter than ||, so the last test is "not a SolidCraftSource and a read is
            // pending".
            if (_terminal || _diff.Current == null || !_source.IsConnected || _source is not SolidCraftSource && _needRead) return;   // read first
            if (_needSnapshot)
            {
                (wire, mark) = _diff.BuildSnapshot();
                // decided before the send; a newer verdict arriving meanwhile fences this answer's wipe
                wire[SolidCraftWire.Continuity] = _continuity ?? SolidCraftWire.ContinuityGuarded;
                _inflightContinuityVersion = _continuityVersion;
                revision = 0;
            }
            else if (_diff.HasChanges)
            {
                (wire, mark) = _diff.BuildDelta();
                revision = LastAppliedRev;
            }
            else return;
        }

        // Status-only sends reuse LastAppliedRev and never consume a revision number.
        var thisRevision = statusOnly != null ? LastAppliedRev : ++_rev;
        // The source field is written only for sources other than Rest.
        if (_source.Source != SolidCraftSources.Rest) wire[SolidCraftWire.Source] = _source.Source;
        wire[SolidCraftWire.SessionId] = Id;
        wire[SolidCraftWire.DocGen] = _request.DocGen;
        // The id falls back to the requested design, then to an empty string.
        wire[SolidCraftWire.PropertyId] = _designId ?? _request.Design ?? "";
        wire[SolidCraftWire.Revision] = thisRevision;
        wire[SolidCraftWire.BaseRevision] = revision;

        var payload = JsonSerializer.SerializeToElement(wire);
        var args = new Dictionary<string, JsonElement> { [SolidCraftWire.PropertyUpdate] = payload };
        // Remembered for HandleAnswer, which needs the mark, revision and status of this call.
        _inflightMark = mark;
        _inflightRev = thisRevision;
        _inflightStatus = statusOnly;
        // Method id and call key depend on the source; the key joins the chosen prefix with the
        // session Id.
        _inflight = _browser.CallAsync(_source.Source == SolidCraftSources.Rest
                ? SolidCraftWire.PropertyRequestId : SolidCraftWire.PropertyAsyncRequestId,
            args, _timings.CallTimeout, (_source.Source == SolidCraftSources.Rest
                ? SolidCraftSources.Rest
                : SolidCraftWire.PropertyAsyncRequestId) + ":" + Id,
            _request.BrowserIncarnation, ct, _request.ConnectionId);
    }

    /// <summary>Acts on the answer; false means this session must stop.</summary>
    private bool HandleAnswer(BrowserCallResult result)
    {
        // The in-flight fields are cleared first, so the loop may start a new call right after
        // this answer.
        var mark = _inflightMark;
        var revision = _inflightRev;
        var status = _inflightStatus;
        _inflight = null;
        _inflightMark = null;
        _inflightStatus = null;

        switch (result.Outcome)
        {
            case BrowserCallOutcome.OwnerLost:
                State = SolidCraftStates.AwaitingBrowser;
                Detail = result.Error ?? "";
                _logger.LogInformation("SolidCraft {Id}: browser tab closed", Id);
                return false;
            case BrowserCallOutcome.Paused:
                // The launch clock pauses with the browser, so a paused page does not eat the
                // launch deadline.
                if (status is not null && _pendingStatus is null) _pendingStatus = status;
                if (_launch != null && _launchSupport != null) _launch.Pause(_launchSupport.Time.GetUtcNow());
                State = SolidCraftStates.BrowserPaused;
                Detail = result.Error ?? "";
                _sendNotBefore = DateTime.UtcNow + _timings.BridgeRetry;
                return true;   // still connected; the change stays marked and goes as one delta once the page is back
            case BrowserCallOutcome.Timeout:
            case BrowserCallOutcome.Failed:
                // An old page lacks property_update (card 91): this session stops.
                if (result.Outcome == BrowserCallOutcome.Failed
                    && (result.Error ?? "").Contains(SolidCraftWire.PropertyUpdate, StringComparison.OrdinalIgnoreCase))
                {
                    State = SolidCraftStates.Offline;
                    Detail = result.Error ?? "";
                    return false;
                }
                // A lost data call forces a snapshot; sources other than SolidCraftSource must
                // also read again.
                if (mark != null) { _needSnapshot = true; if (_source is not SolidCraftSource) _needRead = true; }
                // Only Failed backs off; a Timeout may send again on the next iteration.
                if (result.Outcome == BrowserCallOutcome.Failed)
                    _sendNotBefore = DateTime.UtcNow + _timings.BridgeRetry;
                RestoreConnectedState();
                return true;   // the picture may be gone - retry with a snapshot
            default:  // Answered - result is the applied-revision answer, nothing else
                RestoreConnectedState();
                // A status-only answer needs no acknowledgement.
                if (status is not null)
                    return true;
                var ack = ParseAnswer(result.Result);
                switch (ack.kind)
                {
                    // Accepted only if it names exactly the sent revision of a data call. Example:
                    // sent 6, answer applied 6 acknowledges the mark and sets LastAppliedRev to 6;
                    // an answer of 5 falls to the default branch and forces a snapshot.
                    case SolidCraftWire.AppliedRevision when ack.revision == revision && mark != null:
                        _diff.Acknowledge(mark);
                        LastAppliedRev = revision;
                        if (mark.IsSnapshot)
                        {
                            _needSnapshot = false;
                            // card 138: continuity is now proven by this snapshot - unless a newer verdict
                            // arrived during the write, which still needs its own proof
                            if (_continuityVersion == _inflightContinuityVersion) _continuity = null;
                        }
                        break;
                    case SolidCraftWire.Deferred:
                        // card 138: nothing confirmed - keep the change marked and send again after the defer
                        _sendNotBefore = DateTime.UtcNow + _timings.DeferredRetry;
                        break;
                    default:
                        // Busy, unparseable or mismatched answers all fall back to a full
                        // snapshot.
                        _needSnapshot = true;
                        if (_source is not SolidCraftSource)
                            _needRead = true;
                        if (ack.kind != SolidCraftWire.Busy)
                            // busy is normal - don't fill the log with it
                            _logger.LogDebug("SolidCraft {Id}: call answered with {Answer}", Id, result.Result);
                        break;
                }
                return true;
        }
    }

    /// <summary>
    /// Once an exchange succeeds again, leaves the paused state and restores the last published status.
    /// </summary>
    private void RestoreConnectedState()
    {
        // Resumes the launch clock paused by a Paused answer, on every non-lost answer.
        if (_launch != null && _launchSupport != null) _launch.Resume(_launchSupport.Time.GetUtcNow());
        if (State == SolidCraftStates.BrowserPaused)
        {
            // Restores the last published status, or Connected with empty detail if none was
            // published.
            State = _lastStatus?.state ?? SolidCraftStates.Connected;
            Detail = _lastStatus?.detail ?? "";
        }
    }

    /// <summary>Reads the bridge's three-way answer; anything else yields an empty kind.</summary>
    private static (string kind, long revision) ParseAnswer(string text)
    {
        // Checked in order applied, deferred, busy; an applied value that is not a 64-bit integer
        // falls through. Example: {"x":1} yields ("", 0).
        if (string.IsNullOrWhiteSpace(text)) return ("", 0);
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return ("", 0);
            if (doc.RootElement.TryGetProperty(SolidCraftWire.AppliedRevision, out var applied) && applied.TryGetInt64(out var revision))
                return (SolidCraftWire.AppliedRevision, revision);
            if (doc.RootElement.TryGetProperty(SolidCraftWire.Deferred, out _)) return (SolidCraftWire.Deferred, 0);
            if (doc.RootElement.TryGetProperty(SolidCraftWire.Busy, out _)) return (SolidCraftWire.Busy, 0);
        }
        catch (JsonException) { }
        return ("", 0);
    }

    /// <summary>
    /// State and Detail are always set; the status is queued and logged only when it differs from
    /// the last published one, so repeated calls with the same pair send it once.
    /// </summary>
    private void SetStatus(string state, string detail)
    {
        State = state;
        Detail = detail;
        if (_lastStatus is { } last && last.state == state && last.detail == detail) return;
        _lastStatus = (state, detail);
        _pendingStatus = (state, detail);
        _logger.LogInformation("SolidCraft {Id}: {State} - {Detail}", Id, state, detail);
    }

    /// <summary>Waits until the next poll is due, something to send appeared, or the app is lost.</summary>
    private async Task WaitAsync(CancellationToken ct)
    {
        // Wakes at the next poll (or one Poll ahead when terminal), earlier at _sendNotBefore if
        // something waits to be sent and no call is in flight; an overdue time returns at once.
        var now = DateTime.UtcNow;
        var wake = _terminal ? now + _timings.Poll : _nextPollAt;
        if (_inflight == null && HasSomethingToSend && _sendNotBefore < wake) wake = _sendNotBefore;
        var wait = wake - now;
        var wakeSignal = _wake;
        if (wait <= TimeSpan.Zero) return;

        var waits = new List<Task> { Task.Delay(wait, ct), wakeSignal.Task };
        if (_inflight != null) waits.Add(_inflight);
        await Task.WhenAny(waits).ConfigureAwait(false);
        // A completed wake signal is replaced so the next WaitAsync does not return immediately.
        if (wakeSignal.Task.IsCompleted)
            _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Throws on cancellation so RunAsync's filtered catch ends quietly.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>True when what the app shows is the document this connect meant.</summary>
    private static bool DesignMatches(string wanted, string name, string path)
    {
        // Slashes in either direction and the outer whitespace are irrelevant to which document it is.
        static string Norm(string s) => s.Replace('\\', '/').Trim();
        // Example: wanted "Gear", path "C:\work\Gear.sc" normalises to "C:/work/Gear.sc", and the
        // file name without extension "Gear" matches.
        var w = Norm(wanted);
        if (string.Equals(w, Norm(name), StringComparison.OrdinalIgnoreCase)) return true;
        if (path == null) return false;
        var p = Norm(path);
        return string.Equals(w, p, StringComparison.OrdinalIgnoreCase)
               || string.Equals(w, Path.GetFileName(p), StringComparison.OrdinalIgnoreCase)
               || string.Equals(w, Path.GetFileNameWithoutExtension(p), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name alone when no path is known, otherwise "name (path)".
    /// </summary>
    private static string DescribeDesign(string name, string path) =>
        path == null ? name : string.Create(CultureInfo.InvariantCulture, $"{name} ({path})");
}
