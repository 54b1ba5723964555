using System;
using System.Collections.Generic;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// The web-to-device write queue of one worker session: subscribes the bound store signals, keeps the
/// latest value per signal until the worker drains it, and holds or drops writes while the worker's
/// write seat or a device hold forbids them. Bounded: past <see cref="Capacity"/> distinct pending
/// signals new values are dropped and counted.
/// </summary>
public sealed class WriteBindings
{
    public const int Capacity = 4096;

    private readonly SignalStore _store;
    private readonly object _gate = new();
    /// <summary>
    /// _pending and _order always hold the same names, each once: TryAdd is the only place a name
    /// enters _order, and it is reached only for a name not yet pending.
    /// </summary>
    private readonly Dictionary<string, object?> _pending = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();
    private readonly HashSet<string> _bound = new(StringComparer.Ordinal);
    private string? _hold;
    private long _requeued;
    private long _droppedOverflow;

    public WriteBindings(SignalStore store)
    {
        _store = store;
    }

    /// <summary>Seat check of the owning worker; null = always admitted.</summary>
    public Func<bool>? SeatGate { get; set; }

    /// <summary>Called after a value was queued, to wake the worker's write loop.</summary>
    public Action? Wake { get; set; }

    public int Count { get { lock (_gate) return _pending.Count; } }

    public bool IsEmpty => Count == 0;

    public bool IsHeld { get { lock (_gate) return _hold is not null; } }

    /// <summary>Writes may travel: no hold is up and the seat gate (if any) admits them.</summary>
    public bool WritesAdmitted => !IsHeld && (SeatGate is null || SeatGate());

    public long Requeued => Interlocked.Read(ref _requeued);

    public long DroppedOverflow => Interlocked.Read(ref _droppedOverflow);

    /// <summary>Binds <paramref name="name"/>: store changes are queued; the unsubscribe goes to <paramref name="unsubscribes"/>.</summary>
    public void Bind(string name, ICollection<Action> unsubscribes, bool subscribe = true)
    {
        // The name is bound before subscribing, so a change the store reports during Subscribe
        // already passes the bound check in Enqueue. With subscribe false the name is still seeded
        // by SeedAll and accepted by Enqueue, but nothing subscribes it here.
        lock (_gate)
            _bound.Add(name);
        if (subscribe)
            unsubscribes.Add(_store.Subscribe(name, value => Enqueue(name, value)));
    }

    /// <summary>Moves every pending value, oldest first, into <paramref name="into"/> (cleared first).</summary>
    public void Drain(List<KeyValuePair<string, object?>> into)
    {
        // Callers pass their own list; it is cleared even when nothing is pending.
        into.Clear();
        lock (_gate)
        {
            // A value overwritten after it was queued keeps its first position, so the result is
            // in first-queued order with one entry per name.
            foreach (var name in _order)
                into.Add(new KeyValuePair<string, object?>(name, _pending[name]));
            _pending.Clear();
            _order.Clear();
        }
    }

    /// <summary>Puts a value that could not be written back, unless a newer value is already waiting.</summary>
    public void Requeue(string name, object? value)
    {
        lock (_gate)
        {
            // A pending value is newer than the one that failed, so it wins. At Capacity the value
            // is dropped and counted as an overflow, not as a requeue. A requeued value goes to
            // the end of the order.
            if (_pending.ContainsKey(name) || !TryAdd(name, value))
                return;
        }
        Interlocked.Increment(ref _requeued);
    }

    public void Hold(string reason)
    {
        // There is a single hold slot: a second Hold replaces the reason, and one Release lifts it
        // whatever number of holds was placed.
        lock (_gate)
            _hold = reason;
    }

    public void Release()
    {
        lock (_gate)
            _hold = null;
        // Wakes the write loop so that values queued while held get drained.
        if (!IsEmpty)
            Wake?.Invoke();
    }

    /// <summary>Forgets every pending value.</summary>
    public void DropAll()
    {
        // Bindings and their subscriptions stay in place.
        lock (_gate)
        {
            _pending.Clear();
            _order.Clear();
        }
    }

    /// <summary>Queues the current store value of every bound signal (a resync), under newer pending values.</summary>
    public void SeedAll(object? _ = null)
    {
        string[] names;
        // The names are copied so that the store reads below run outside the lock.
        lock (_gate)
            names = [.. _bound];
        var seeded = false;
        foreach (var name in names)
        {
            if (!_store.TryGetInitialWrite(name, out var value))
                continue;
            lock (_gate)
            {
                // Checked again under the lock because Enqueue may have queued a newer value since
                // the store was read.
                if (!_pending.ContainsKey(name))
                    seeded |= TryAdd(name, value);
            }
        }
        if (seeded)
            Wake?.Invoke();
    }

    /// <summary>Forgets the bindings and the pending values (session end).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _bound.Clear();
            _pending.Clear();
            _order.Clear();
        }
    }

    private void Enqueue(string name, object? value)
    {
        bool queued;
        lock (_gate)
        {
            // After Clear the store subscriptions may still fire; their values are ignored until
            // the name is bound again.
            if (!_bound.Contains(name))
                return;
            // Overwriting a pending name uses no capacity, so updates to queued signals never
            // overflow.
            if (_pending.ContainsKey(name))
            {
                _pending[name] = value;
                queued = true;
            }
            else
            {
                queued = TryAdd(name, value);
            }
        }
        if (queued)
            Wake?.Invoke();
    }

    private bool TryAdd(string name, object? value)
    {
        // Capacity counts distinct pending names. At 4096 a new name is dropped and counted.
        if (_pending.Count >= Capacity)
        {
            Interlocked.Increment(ref _droppedOverflow);
            return false;
        }
        _pending[name] = value;
        _order.Add(name);
        return true;
    }
}
