using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Security;

/// <summary>
/// Control surface for OS-authenticated browser origins.
///
/// Classifies a Bridge Origin against the product-owned PairedBridgeOrigins /
/// DeniedBridgeOrigins trust lists in <see cref="ConnectConfig"/>, prompts the
/// operator about unknown origins and applies the decision to that config file.
///
/// Everything that shapes the security posture is code, never operator config:
/// the once-per-origin policy, the 5-minute cooldown and the prompt budget of
/// five per rolling hour against a prompt-fatigue DoS.
///
/// Thread safety: the decision path and the list mutations may run concurrently.
/// The decision path reads an immutable snapshot and the cooldown/budget state
/// under a short private lock, never blocks, and operator gestures queue behind
/// the serialized file rewrite in <see cref="IBridgePairingPersistence"/>.
/// </summary>
public sealed partial class BridgePairingService
{
    /// <summary>An origin in cooldown stays silent for this long.</summary>
    public static readonly TimeSpan CooldownDuration = TimeSpan.FromMinutes(5);

    /// <summary>Prompts per rolling hour; over it the origin gets 4430.</summary>
    public const int PromptBudgetPerHour = 5;

    /// <summary>
    /// A prompt that never reports back — a dialog closed without its
    /// connection context, or one that crashed — must not hold the origin's
    /// slot forever while it keeps retrying.
    /// </summary>
    public static readonly TimeSpan PromptStaleAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Prompt start times older than this leave the budget queue.
    /// </summary>
    private static readonly TimeSpan BudgetWindow = TimeSpan.FromHours(1);
    private static readonly TimeSpan LogInterval = TimeSpan.FromMinutes(1);

    /// <summary>Both growing collections are bounded.</summary>
    public const int MaxTrackedOrigins = 256;

    /// <summary>
    /// Concurrently open pairing sockets, process-wide.
    /// </summary>
    public const int MaxPairingSockets = 4;

    private readonly IBridgePairingPersistence _persistence;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _prompter, _open, the cooldown, log and budget state, _socketOrigins, _lastDecision
    /// and snapshot replacement.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Replaced whole and never mutated, so readers can take it without the lock.
    /// </summary>
    private Snapshot? _snapshot;
    private IBridgePairingPrompter? _prompter;
    private OpenPrompt? _open;
    private readonly Dictionary<string, DateTimeOffset> _cooldowns =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, (BridgeOriginVerdict Verdict, DateTimeOffset At)> _logged =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Start times of prompts still inside BudgetWindow, oldest first.
    /// </summary>
    private readonly Queue<DateTimeOffset> _promptTimes = new();
    private readonly SemaphoreSlim _socketSlots = new(MaxPairingSockets, MaxPairingSockets);
    /// <summary>
    /// Origins holding an Entered lease; a second socket of one of these origins gets OriginBusy.
    /// </summary>
    private readonly HashSet<string> _socketOrigins = new(StringComparer.Ordinal);
    /// <summary>
    /// Pre-incremented, so the first prompt gets token 1.
    /// </summary>
    private long _nextToken;
    /// <summary>
    /// Starts completed so that LastDecision is never null.
    /// </summary>
    private Task _lastDecision = Task.CompletedTask;

    /// <summary>
    /// Raised after the operator removes an origin from the paired list, so
    /// listeners can end what the removed origin had opened.
    /// </summary>
    public event Action<string>? OriginRevoked;

    public BridgePairingService(ConfigStore configStore, ILogger<BridgePairingService> logger,
        IBridgePairingPrompter? prompter = null, TimeProvider? timeProvider = null)
        : this(new ConfigStoreBridgePairingPersistence(configStore), logger, prompter, timeProvider)
    {
    }

    internal BridgePairingService(IBridgePairingPersistence persistence, ILogger logger,
        IBridgePairingPrompter? prompter = null, TimeProvider? timeProvider = null)
    {
        _persistence = persistence;
        _logger = logger;
        _prompter = prompter;
        // An injected TimeProvider lets the cooldown, staleness and budget run on a controlled
        // clock.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// These are sorted ordinal copies. Allowed already excludes denied origins.
    /// </summary>
    public IReadOnlyList<string> PairedOrigins =>
        CurrentSnapshot().Allowed.OrderBy(o => o, StringComparer.Ordinal).ToArray();

    public IReadOnlyList<string> DeniedOrigins =>
        CurrentSnapshot().Denied.OrderBy(o => o, StringComparer.Ordinal).ToArray();

    /// <summary>True when a dialog prompter is attached.</summary>
    public bool IsPromptAvailable
    {
        get
        {
            lock (_gate)
            {
                return _prompter is not null;
            }
        }
    }

    /// <summary>
    /// For example, with CurrentCount 1, three of the four slots are in use.
    /// </summary>
    internal int ActivePairingSockets => MaxPairingSockets - _socketSlots.CurrentCount;

    internal Task LastDecision
    {
        get
        {
            lock (_gate)
            {
                return _lastDecision;
            }
        }
    }

    /// <summary>
    /// Attach the GUI prompter once the dialog runtime is up.
    /// </summary>
    public void AttachPrompter(IBridgePairingPrompter prompter)
    {
        lock (_gate)
        {
            _prompter = prompter;
        }
    }

    /// <summary>
    /// Withdraw the prompter — but only if it is still the one attached. Stopping
    /// one of several GUI connections must not take down prompting for the
    /// others; the last connection to stop is the one that clears.
    /// </summary>
    public void DetachPrompter(IBridgePairingPrompter prompter)
    {
        lock (_gate)
        {
            // A prompter attached later by another connection is left in place.
            if (ReferenceEquals(_prompter, prompter))
            {
                _prompter = null;
            }
        }
    }

    /// <summary>
    /// Process shutdown: withdraw the prompter and drop an open prompt that is
    /// not being decided.
    /// </summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            _prompter = null;
            // A prompt that is being decided stays, so that ApplyDecisionAsync's finally is what
            // frees it.
            if (_open is { Deciding: false })
            {
                _open = null;
            }
        }
    }

    /// <summary>
    /// Read the pairing snapshot again after an external process rewrote
    /// <c>ConnectConfig</c>.
    /// </summary>
    public void Reload()
    {
        // The file is read outside the lock. Publish drops the result if a newer update has
        // already been published.
        var lists = _persistence.Read();
        Publish(lists);
    }

    /// <summary>
    /// Is this an operator-paired Bridge Origin? A denied origin is not allowed
    /// even if it is also listed as paired.
    /// </summary>
    public bool IsAllowed(string normalizedOrigin)
    {
        var snapshot = CurrentSnapshot();
        // Denied is checked again even though the snapshot already leaves denied origins out of
        // Allowed.
        return snapshot.Allowed.Contains(normalizedOrigin) && !snapshot.Denied.Contains(normalizedOrigin);
    }

    /// <summary>
    /// Classify a normalized, already allow-list-checked Bridge Origin.
    /// Never blocks. The caller maps the verdict to a close code via
    /// <see cref="BridgePairingCloseCodes"/>; <see cref="ShouldLog"/> arbitrates
    /// the one log line per origin/verdict pair per minute.
    /// </summary>
    public BridgeOriginVerdict Evaluate(string normalizedOrigin)
    {
        // Defense in depth: the origin test gates the prompt as well, so the
        // service stays trigger-incapable even against a future caller whose
        // global Origin allow-list has diverged from the pairable prefix.
        if (!IsPairableOrigin(normalizedOrigin))
        {
            return BridgeOriginVerdict.NotPairable;
        }

        // Denied is tested before Allowed, so an origin on both lists counts as denied.
        var snapshot = CurrentSnapshot();
        if (snapshot.Denied.Contains(normalizedOrigin))
        {
            return BridgeOriginVerdict.Denied;
        }

        if (snapshot.Allowed.Contains(normalizedOrigin))
        {
            return BridgeOriginVerdict.Allowed;
        }

        IBridgePairingPrompter prompter;
        long token;
        lock (_gate)
        {
            if (_prompter is null)
            {
                return BridgeOriginVerdict.Unavailable;
            }

            var now = _time.GetUtcNow();
            // Stale prompts expire only here, on the next Evaluate call; no timer does it.
            ExpireStalePrompt(now);

            // An origin in cooldown stays silent; an expired entry is dropped.
            if (_cooldowns.TryGetValue(normalizedOrigin, out var cooldownUntil))
            {
                // Cooldown is checked before the open-prompt test, so a cooled origin gets
                // Cooldown, not Pending.
                if (cooldownUntil > now)
                {
                    return BridgeOriginVerdict.Cooldown;
                }

                _cooldowns.Remove(normalizedOrigin);
            }

            // Exclusive: one dialog at a time. A burst from several origins
            // must queue, not stack dialogs.
            if (_open is not null)
            {
                return BridgeOriginVerdict.Pending;
            }

            // Example: prompts at minutes 0, 10, 20, 30 and 40 make a sixth at minute 50 Busy. At
            // minute 60 the first one drops out, leaving 4, so a new prompt is allowed.
            while (_promptTimes.Count > 0 && now - _promptTimes.Peek() >= BudgetWindow)
            {
                _promptTimes.Dequeue();
            }

            // Only a prompt that would really open uses budget. Cooldown, Pending and Unavailable
            // returns take none.
            if (_promptTimes.Count >= PromptBudgetPerHour)
            {
                return BridgeOriginVerdict.Busy;
            }

            // Token, slot and budget entry are set in one locked step, so two concurrent callers
            // cannot both open a dialog.
            token = ++_nextToken;
            _open = new OpenPrompt(token, normalizedOrigin, now, Deciding: false);
            _promptTimes.Enqueue(now);
            // The prompter is copied under the lock and called outside it. _gate is only held for
            // bookkeeping.
            prompter = _prompter;
        }

        _logger.LogInformation("Bridge Origin {Origin} is unlisted; asking the operator.", normalizedOrigin);

        try
        {
            prompter.Prompt(normalizedOrigin, decision => OnDecision(token, normalizedOrigin, decision));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge pairing prompter threw; holding the origin.");
            lock (_gate)
            {
                // This frees the slot only if it is still this prompt. The budget entry stays
                // consumed.
                if (_open?.Token == token)
                {
                    _open = null;
                }
            }

            return BridgeOriginVerdict.Unavailable;
        }

        return BridgeOriginVerdict.Pending;
    }

    /// <summary>
    /// Remove an Origin from the paired list. Re-pairing is done from that
    /// Origin's next prompt.
    /// </summary>
    public async Task<bool> RemovePairedAsync(string origin, CancellationToken ct = default)
    {
        // A null result means no list is touched, and the call returns false.
        var normalized = Program.NormalizeOrigin(origin);
        if (normalized is null)
        {
            return false;
        }

        var removed = false;
        var lists = await _persistence.UpdateAsync((paired, _) =>
        {
            removed = paired.Remove(normalized);
        }, ct).ConfigureAwait(false);
        // Publish runs even when nothing was removed, so the snapshot picks up the current file
        // state.
        Publish(lists);

        if (removed)
        {
            _logger.LogInformation("Removed paired Bridge Origin {Origin} from trust; running "
                + "bridges of that page must be restarted. Then stop dalnebex.Connect-owned "
                + "bridge processes with dalnebex.Connect terminate.", normalized);
            // This runs after Publish, so listeners already see the origin gone from the snapshot.
            OriginRevoked?.Invoke(normalized);
        }

        return removed;
    }

    /// <summary>
    /// Remove an Origin from the deny list. Does not pair it; the next
    /// connection from that Origin gets a fresh prompt.
    /// </summary>
    public async Task<bool> RemoveDeniedAsync(string origin, CancellationToken ct = default)
    {
        var normalized = Program.NormalizeOrigin(origin);
        if (normalized is null)
        {
            return false;
        }

        var removed = false;
        var lists = await _persistence.UpdateAsync((_, denied) =>
        {
            removed = denied.Remove(normalized);
        }, ct).ConfigureAwait(false);
        Publish(lists);

        if (removed)
        {
            lock (_gate)
            {
                // Dropping the cooldown lets the origin's next connection prompt at once.
                _cooldowns.Remove(normalized);
            }

            _logger.LogInformation("Removed denied Bridge Origin {Origin} from trust.", normalized);
        }

        return removed;
    }

    /// <summary>
    /// Slot for the start of a pairing (unknown peer) request: which part of
    /// the gate is full, and how to give the slot back. Disposal is the single
    /// release point for both halves; a second concurrent socket of the same
    /// origin is marked origin-busy.
    /// </summary>
    internal PairingSocketLease EnterPairingSocket(string origin)
    {
        // Wait(0) never blocks. A Full lease takes no semaphore slot and no origin entry.
        if (!_socketSlots.Wait(0))
        {
            return new PairingSocketLease(this, origin, PairingSocketSlot.Full);
        }

        bool firstSocket;
        lock (_gate)
        {
            // A second socket of the same origin keeps its semaphore slot but does not own the
            // origin entry.
            firstSocket = _socketOrigins.Add(origin);
        }

        return new PairingSocketLease(
            this,
            origin,
            firstSocket ? PairingSocketSlot.Entered : PairingSocketSlot.OriginBusy);
    }

    /// <summary>First message per origin and verdict per minute, then nothing.</summary>
    internal bool ShouldLog(string origin, BridgeOriginVerdict verdict)
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // Only a repeat of the same verdict within LogInterval is suppressed; a changed
            // verdict logs at once.
            if (_logged.TryGetValue(origin, out var previous)
                && previous.Verdict == verdict
                && now - previous.At < LogInterval)
            {
                return false;
            }

            // Eviction happens only when a new origin arrives at the cap. It removes the entry
            // logged longest ago.
            if (!_logged.ContainsKey(origin) && _logged.Count >= MaxTrackedOrigins)
            {
                RemoveOldest(_logged, entry => entry.At);
            }

            _logged[origin] = (verdict, now);
            return true;
        }
    }
    internal int TrackedCooldowns
    {
        get
        {
            lock (_gate)
            {
                return _cooldowns.Count;
            }
        }
    }

    /// <summary>True for an origin under the product-owned pairing scheme.</summary>
    internal static bool IsPairableOrigin(string? normalizedOrigin) =>
        normalizedOrigin is not null
        && normalizedOrigin.StartsWith(
            Program.PairableOriginPrefix + "://",
            StringComparison.Ordinal);

    /// <summary>
    /// Apply an operator decision: record it in the config file and publish
    /// the resulting lists.
    /// </summary>
    private async Task ApplyDecisionAsync(long token, string origin, BridgePairingDecision decision)
    {
        try
        {
            var lists = await _persistence.UpdateAsync((paired, denied) =>
            {
                // Timeout never reaches this method, so anything that is not Allow here is a Deny.
                var (target, other) = decision == BridgePairingDecision.Allow
                    ? (paired, denied)
                    : (denied, paired);
                // Removing the origin from the other list keeps a decided origin on one list only.
                other.Remove(origin);
                if (!target.Contains(origin, StringComparer.Ordinal))
                {
                    target.Add(origin);
                }
            }, CancellationToken.None).ConfigureAwait(false);
            Publish(lists);

            _logger.LogInformation("Bridge Origin {Origin} was {Verdict}.",
                origin,
                decision == BridgePairingDecision.Allow ? "paired" : "denied");
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Persisting the pairing decision for Bridge Origin {Origin} failed. The process keeps the operator's choice, but connected clients and other processes will not see it until dalnebex.Connect restarts or ConnectConfig is repaired.",
                origin);
        }
        finally
        {
            // The slot is freed whether persisting succeeded or failed. The token check keeps a
            // newer prompt open.
            lock (_gate)
            {
                if (_open?.Token == token)
                {
                    _open = null;
                }
            }
        }
    }

    private void Publish(BridgeOriginLists lists)
    {
        lock (_gate)
        {
            // A process's own change must never be replaced by a concurrent
            // read that is older than it.
            if (_snapshot is null || lists.Sequence >= _snapshot.Sequence)
            {
                _snapshot = Snapshot.From(lists);
            }
        }
    }

    private Snapshot CurrentSnapshot()
    {
        // Fast path without the lock once a snapshot exists.
        var current = Volatile.Read(ref _snapshot);
        if (current is not null)
        {
            return current;
        }

        // Lazy load from the file so lists edited while this process was down
        // are honored from the first connection. IO stays outside the lock.
        var lists = _persistence.Read();
        lock (_gate)
        {
            // If another thread published first, its snapshot is kept and the lists read here are
            // discarded.
            return _snapshot ??= Snapshot.From(lists);
        }
    }

    private void ExpireStalePrompt(DateTimeOffset now)
    {
        var open = _open;
        // A prompt that is being decided never goes stale; only ApplyDecisionAsync clears it.
        if (open is { Deciding: false } && now - open.StartedAt >= PromptStaleAfter)
        {
            _logger.LogWarning("The pairing prompt for Bridge Origin {Origin} never reported back; treating it as unanswered.", open.Origin);
            // A prompt that never reported back is treated like a timeout and gets the same
            // cooldown.
            AddCooldown(open.Origin, now);
            _open = null;
        }
    }

    /// <summary>
    /// Remember an origin: retries stay silent for the cooldown and never
    /// consume budget. At the cap, expired entries are pruned first, then the
    /// oldest one.
    /// </summary>
    private void AddCooldown(string origin, DateTimeOffset now)
    {
        // An origin that is already tracked is simply refreshed, with no eviction.
        if (!_cooldowns.ContainsKey(origin) && _cooldowns.Count >= MaxTrackedOrigins)
        {
            foreach (var expired in _cooldowns
                .Where(entry => entry.Value <= now)
                .Select(entry => entry.Key)
                .ToArray())
            {
                _cooldowns.Remove(expired);
            }

            if (_cooldowns.Count >= MaxTrackedOrigins)
            {
                RemoveOldest(_cooldowns, until => until);
            }
        }

        // This overwrites any earlier entry, so the cooldown restarts from now.
        _cooldowns[origin] = now + CooldownDuration;
    }

    private static void RemoveOldest<T>(Dictionary<string, T> dictionary, Func<T, DateTimeOffset> age)
    {
        // Only called at the cap of 256, so the dictionary is never empty here.
        var oldest = dictionary.MinBy(entry => age(entry.Value)).Key;
        dictionary.Remove(oldest);
    }

    private void ReleaseSocket(string origin, PairingSocketSlot slot)
    {
        if (slot == PairingSocketSlot.Full)
        {
            return;
        }

        // An OriginBusy lease must not remove the entry that belongs to the first socket of that
        // origin.
        if (slot == PairingSocketSlot.Entered)
        {
            lock (_gate)
            {
                _socketOrigins.Remove(origin);
            }
        }

        // Both Entered and OriginBusy leases hold one semaphore slot.
        _socketSlots.Release();
    }

    /// <summary>Which gate a pairing socket passed; see <see cref="EnterPairingSocket"/>.</summary>
    internal enum PairingSocketSlot
    {
        Entered,
        OriginBusy,
        Full
    }

    /// <summary>
    /// Pairing-window bookkeeping for one socket. A full lease holds nothing,
    /// and disposal runs at most once — handler and socket hold references to
    /// one lease and may overlap in their finally blocks.
    /// </summary>
    internal sealed class PairingSocketLease : IDisposable
    {
        private readonly BridgePairingService _owner;
        private readonly string _origin;
        private int _disposed;

        public PairingSocketLease(BridgePairingService owner, string origin, PairingSocketSlot slot)
        {
            _owner = owner;
            _origin = origin;
            Slot = slot;
        }

        public PairingSocketSlot Slot { get; }

        public void Dispose()
        {
            // Only the first Dispose releases; later or overlapping calls see 1 and do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.ReleaseSocket(_origin, Slot);
            }
        }
    }

    private sealed record OpenPrompt(long Token, string Origin, DateTimeOffset StartedAt, bool Deciding);

    private sealed record Snapshot(ImmutableHashSet<string> Allowed, ImmutableHashSet<string> Denied, long Sequence)
    {
        public static Snapshot From(BridgeOriginLists lists)
        {
            // An origin on both lists ends up only in Denied.
            var denied = lists.Denied.ToImmutableHashSet(StringComparer.Ordinal);
            return new Snapshot(
                lists.Paired
                    .Where(origin => !denied.Contains(origin))
                    .ToImmutableHashSet(StringComparer.Ordinal),
                denied,
                lists.Sequence);
        }
    }
}

/// <summary>
/// File-backed pairing persistence for production. Writes go through
/// <see cref="ConfigStore.UpdateSecuritySettingsAsync"/>, so pairing changes
/// take the same write path as other security settings.
/// </summary>
internal sealed class ConfigStoreBridgePairingPersistence : IBridgePairingPersistence
{
    private readonly ConfigStore _store;
    /// <summary>
    /// This sequence counts updates through this instance and orders published snapshots.
    /// </summary>
    private long _sequence;

    public ConfigStoreBridgePairingPersistence(ConfigStore store)
    {
        _store = store;
    }

    public BridgeOriginLists Read()
    {
        var config = _store.Config;
        return new BridgeOriginLists(
            (config.PairedBridgeOrigins ?? new List<string>()).ToArray(),
            (config.DeniedBridgeOrigins ?? new List<string>()).ToArray(),
            Interlocked.Read(ref _sequence));
    }

    public async Task<BridgeOriginLists> UpdateAsync(
        Action<List<string>, List<string>> mutate,
        CancellationToken ct)
    {
        BridgeOriginLists? result = null;
        await _store.UpdateSecuritySettingsAsync(config =>
        {
            // Missing lists are created first, so mutate always gets two non-null lists.
            config.PairedBridgeOrigins ??= new List<string>();
            config.DeniedBridgeOrigins ??= new List<string>();
            mutate(config.PairedBridgeOrigins, config.DeniedBridgeOrigins);
            // The copies and the new sequence are taken inside the update callback.
            result = new BridgeOriginLists(
                config.PairedBridgeOrigins.ToArray(),
                config.DeniedBridgeOrigins.ToArray(),
                Interlocked.Increment(ref _sequence));
        }, ct).ConfigureAwait(false);
        return result!;
    }
}

/// <summary>
/// WebSocket close codes for the gating verdicts of a Bridge Origin.
/// </summary>
public static class BridgePairingCloseCodes
{
    /// <summary>Dialog up, no decision yet: retry soon.</summary>
    public const int Pending = 4401;

    /// <summary>Denied: do not retry.</summary>
    public const int Denied = 4403;

    /// <summary>No dialog is available: reconnect cautiously.</summary>
    public const int Unavailable = 4405;

    /// <summary>Not under the product-owned pairing scheme; this close can never succeed.</summary>
    public const int NotPairable = 4406;

    /// <summary>This origin is in its cooldown: wait.</summary>
    public const int Cooldown = 4429;

    /// <summary>Too many prompts for unknown origins in the last hour: back off.</summary>
    public const int Busy = 4430;

    /// <summary>The close code and reason for a gating verdict.</summary>
    public static (int Code, string Reason) For(BridgeOriginVerdict verdict) => verdict switch
    {
        BridgeOriginVerdict.Pending => (Pending, "operator prompt pending; reconnecting shortly should succeed"),
        BridgeOriginVerdict.Denied => (Denied, "origin denied for operator-auth service"),
        BridgeOriginVerdict.Unavailable => (Unavailable, "no operator dialog is available; reconnect cautiously"),
        BridgeOriginVerdict.NotPairable => (NotPairable, "origin is not eligible for operator pairing"),
        BridgeOriginVerdict.Cooldown => (Cooldown, "origin was denied recently; retry after the cooldown"),
        BridgeOriginVerdict.Busy => (Busy, "too many operator prompts recently; back off"),
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null)
    };
}
