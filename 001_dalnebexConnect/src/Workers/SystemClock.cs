using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// One timer thread for the whole Connect process instead of one per worker.
    ///
    /// Workers subscribe a callback that is called on every beat with a running
    /// sequence number. The thread exists only once the first subscriber arrives,
    /// blocks between beats rather than spinning, and sleeps without a deadline
    /// while nobody is subscribed.
    ///
    /// When the thread wakes late, the beats that passed are not replayed: the
    /// sequence advances by the number of elapsed beats and each subscriber is
    /// called once with the new value.
    /// </summary>
    internal sealed class ClockTickSource : IDisposable
    {
        /// <summary>The beat in milliseconds.</summary>
        internal const int IntervalMs = 4;

        private readonly object _gate = new();
        private readonly AutoResetEvent _changed = new(false);
        private readonly Dictionary<Guid, Subscriber> _subscribers = new();
        /// <summary>
        /// Copy-on-write list that the beat thread reads without the lock. It is replaced under
        /// _gate, never mutated in place.
        /// </summary>
        private Subscriber[] _snapshot = [];
        private Thread? _thread;
        private bool _disposed;
        /// <summary>
        /// Written only by the beat thread. It wraps past uint.MaxValue in the default unchecked
        /// context.
        /// </summary>
        private uint _sequence;

        internal int SubscriberCount
        {
            get { lock (_gate) return _subscribers.Count; }
        }

        internal void Subscribe(Guid id, Action<uint> send)
        {
            lock (_gate)
            {
                // A repeated id keeps its first callback. After Dispose this returns before any
                // thread is started.
                if (_disposed || _subscribers.ContainsKey(id)) return;
                _subscribers.Add(id, new Subscriber(send));
                // A new array instead of an edit, so a beat already iterating the old one is not
                // disturbed.
                Volatile.Write(ref _snapshot, _subscribers.Values.ToArray());
                // The thread starts with the first subscriber and lives until Dispose, idling
                // while the list is empty.
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "ConnectBeat" };
                    _thread.Start();
                }
                // Wakes the thread from its unbounded idle wait; if it was waiting on a beat, it
                // re-checks and keeps its due time.
                _changed.Set();
            }
        }

        internal void Unsubscribe(Guid id)
        {
            lock (_gate)
            {
                if (!_subscribers.Remove(id, out var subscriber)) return;
                // Stops the callback even if the beat thread holds an older snapshot. A Send that
                // already passed the check may still run after this returns.
                Volatile.Write(ref subscriber.Active, false);
                Volatile.Write(ref _snapshot, _subscribers.Values.ToArray());
                _changed.Set();
            }
        }

        private void Run()
        {
            // The beat in stopwatch ticks, at least one.
            long period = Math.Max(1, Stopwatch.Frequency * IntervalMs / 1000);
            // A due value of 0 means no beat is scheduled.
            long due = 0;

            while (!Volatile.Read(ref _disposed))
            {
                var subscribers = Volatile.Read(ref _snapshot);
                if (subscribers.Length == 0)
                {
                    // Nobody listens: wait for a subscriber and restart the beat then.
                    due = 0;
                    _changed.WaitOne();
                    continue;
                }

                long now = Stopwatch.GetTimestamp();
                if (due == 0) due = now + period;

                long remaining = due - now;
                if (remaining > 0)
                {
                    // The wait rounds down to whole milliseconds with a floor of 1, so it can wake
                    // early. The loop then re-checks, and a Set wakes it to do the same.
                    _changed.WaitOne((int)Math.Max(1, remaining * 1000 / Stopwatch.Frequency));
                    continue;
                }

                // Beats that passed while the thread was asleep advance the
                // sequence together.
                long missed = 1 + (now - due) / period;
                due += missed * period;
                _sequence += (uint)missed;

                foreach (var subscriber in subscribers)
                {
                    // Callbacks run one after another on the beat thread; a slow one delays the
                    // rest and the next beat. Nothing here catches their exceptions.
                    if (Volatile.Read(ref subscriber.Active)) subscriber.Send(_sequence);
                }
            }
        }

        public void Dispose()
        {
            Thread? thread;
            lock (_gate)
            {
                if (_disposed) return;
                Volatile.Write(ref _disposed, true);
                foreach (var subscriber in _subscribers.Values) Volatile.Write(ref subscriber.Active, false);
                _subscribers.Clear();
                Volatile.Write(ref _snapshot, []);
                thread = _thread;
                _changed.Set();
            }
            // The join happens outside the lock, so a callback that calls Unsubscribe can take
            // _gate and let the thread finish.
            thread?.Join();
            // Disposed only after Run has ended. Subscribe and Unsubscribe then return before
            // touching the event.
            _changed.Dispose();
        }

        private sealed class Subscriber
        {
            public Subscriber(Action<uint> send) => Send = send;
            public Action<uint> Send { get; }
            public bool Active = true;
        }
    }

    /// <summary>
    /// The fire-on-rising-edge bookkeeping shared by rising-edge-gated command
    /// protocols.
    ///
    /// The parts a protocol differs on are handed in rather than branched over:
    /// the <c>gateOpen</c> check and the snapshot a fire carries.
    ///
    /// <para>A command fires once per FALSE→TRUE change of its signal, and only
    /// while the trigger is armed and the gate is open; a rising edge the gate
    /// refuses is discarded, not held for later. Each fire carries the generation
    /// it was armed under, so fires queued before a re-arm or disarm never send.
    /// <see cref="Arm(SignalStore)"/> seeds the edge memory from the cached value,
    /// so a trigger left TRUE across a reconnect sends nothing.</para>
    /// </summary>
    internal sealed class CommandTrigger<TSnapshot>
    {
        /// <summary>
        /// The most fires queued at once; rising edges beyond it are dropped.
        /// </summary>
        public const int MaxPending = 16;

        private readonly System.Collections.Concurrent.ConcurrentQueue<Fire> _pending = new();

        private readonly Func<bool> _gateOpen;
        private readonly Func<TSnapshot> _snapshot;
        /// <summary>
        /// These flags are ints so that Interlocked and Volatile can work on them.
        /// </summary>
        private int _lastValue;
        private int _armed;
        private int _generation;
        private int _pendingCount;
        private long _discardedByGate;

        public CommandTrigger(string signalName, Func<bool> gateOpen, Func<TSnapshot> snapshot)
        {
            SignalName = signalName;
            _gateOpen = gateOpen;
            _snapshot = snapshot;
        }

        public string SignalName { get; }

        /// <summary>Bumped on every Arm; fires from an older generation are stale.</summary>
        public int Generation => Volatile.Read(ref _generation);

        public bool IsArmed => Volatile.Read(ref _armed) == 1;

        /// <summary>How many captured rising edges the gate refused.</summary>
        public long DiscardedByGate => Interlocked.Read(ref _discardedByGate);

        /// <summary>How many fires are queued.</summary>
        public int PendingCount => Volatile.Read(ref _pendingCount);

        public void Arm(bool currentValue)
        {
            // The generation is bumped first, so a fire a concurrent OnValue queues with the old
            // generation is dropped by TryTake even if Clear misses it.
            Interlocked.Increment(ref _generation);
            // A trigger already TRUE at arm time fires only after it goes FALSE and then TRUE
            // again.
            Volatile.Write(ref _lastValue, currentValue ? 1 : 0);
            // Anything queued before this arm is dropped rather than fired.
            Clear();
            Volatile.Write(ref _armed, 1);
        }

        public void Arm(SignalStore store)
        {
            var value = store.Get(SignalName);
            // Any value that is not a bool true, null included, counts as FALSE.
            Arm(value is bool b && b);
        }

        /// <summary>
        /// Disarm drops whatever was queued: a command whose worker stopped must not
        /// fire once the robot comes back.
        /// </summary>
        public void Disarm()
        {
            Volatile.Write(ref _armed, 0);
            Clear();
        }

        /// <summary>
        /// Feeds one signal value. The edge memory is updated even while disarmed;
        /// only a FALSE→TRUE change of an armed trigger with an open gate queues a fire.
        /// </summary>
        public void OnValue(object? value)
        {
            int current = value is bool b && b ? 1 : 0;
            // Edge memory moves before any check, so an edge seen while disarmed or gated is spent
            // and never fires later.
            int previous = Interlocked.Exchange(ref _lastValue, current);
            if (current != 1 || previous != 0) return;
            if (Volatile.Read(ref _armed) != 1) return;
            if (!_gateOpen())
            {
                Interlocked.Increment(ref _discardedByGate);
                return;
            }
            // Incrementing first reserves a slot atomically; over the cap the slot is handed back.
            // These drops are not counted in DiscardedByGate.
            if (Interlocked.Increment(ref _pendingCount) > MaxPending)
            {
                Interlocked.Decrement(ref _pendingCount);
                return;
            }
            // The snapshot is taken at the rising edge, not when the fire is taken.
            _pending.Enqueue(new Fire(_snapshot(), Volatile.Read(ref _generation)));
        }

        /// <summary>
        /// Takes the next queued fire of the current generation whose gate is
        /// still open; stale fires and fires the gate now refuses are dropped.
        /// </summary>
        public bool TryTake(out Fire fire)
        {
            int generationNow = Volatile.Read(ref _generation);
            while (_pending.TryDequeue(out fire))
            {
                // Every dequeued fire is uncounted, stale or not, so the count tracks the queue
                // length.
                Interlocked.Decrement(ref _pendingCount);
                if (fire.Generation != generationNow) continue;

                // The gate can close between the fire and the take; such a fire
                // is discarded and counted.
                if (!_gateOpen()) { Interlocked.Increment(ref _discardedByGate); continue; }
                return true;
            }
            fire = default;
            return false;
        }

        private void Clear()
        {
            while (_pending.TryDequeue(out _)) Interlocked.Decrement(ref _pendingCount);
        }

        public readonly record struct Fire(TSnapshot Snapshot, int Generation);
    }

    /// <summary>
    /// The busy/done/error feedback signals of a command family on an interface,
    /// named {interface}{separator}{family}{suffix}. Callers decide when a command
    /// started, completed, failed or stopped; this class writes the matching values.
    /// </summary>
    internal sealed class CommandFeedback
    {
        public CommandFeedback(string interfaceId, string family)
        {
            // These must stay the same as the names built by Names.
            BusyName = interfaceId + SignalNaming.Separator + family + SignalNaming.Busy;
            DoneName = interfaceId + SignalNaming.Separator + family + SignalNaming.Ok;
            ErrorName = interfaceId + SignalNaming.Separator + family + SignalNaming.Error;
        }

        public string BusyName { get; }
        public string DoneName { get; }
        public string ErrorName { get; }

        /// <summary>
        /// The three feedback slots of a command family on an interface.
        /// </summary>
        public static IReadOnlyList<string> Names(string interfaceId, string family) =>
        [
            interfaceId + SignalNaming.Separator + family + SignalNaming.Busy,
            interfaceId + SignalNaming.Separator + family + SignalNaming.Ok,
            interfaceId + SignalNaming.Separator + family + SignalNaming.Error,
        ];

        /// <summary>
        /// Registers the feedback signals, all starting cleared: not busy,
        /// not done, error empty.
        /// </summary>
        public void Register(SignalStore store)
        {
            store.Register(BusyName, SignalType.Bool, false);
            store.Register(DoneName, SignalType.Bool, false);
            store.Register(ErrorName, SignalType.String, string.Empty);
        }

        public void Started(IDictionary<string, object> batch)
        {
            batch[BusyName] = true;
            batch[DoneName] = false;
            batch[ErrorName] = string.Empty;
        }

        /// <summary>Clears busy and raises done.</summary>
        public void Completed(IDictionary<string, object> batch)
        {
            // ErrorName is left alone here; Started has already emptied it.
            batch[BusyName] = false;
            batch[DoneName] = true;
        }

        public void Failed(IDictionary<string, object> batch, string message)
        {
            batch[BusyName] = false;
            batch[DoneName] = false;
            batch[ErrorName] = message;
        }

        public void Stopped(IDictionary<string, object> batch)
        {
            // ErrorName keeps whatever it held.
            batch[BusyName] = false;
            batch[DoneName] = false;
        }
    }

    /// <summary>
    /// A program loop's restart decision: the generation whose run finished is
    /// noted, and a restart is granted once, only for that generation and only
    /// while looping is enabled and the gate is open.
    /// </summary>
    internal sealed class ProgramLoop
    {
        /// <summary>
        /// -1 means no finished run is noted.
        /// </summary>
        private int _doneGeneration = -1;

        public void NoteDone(int generation) => Volatile.Write(ref _doneGeneration, generation);
        public void Reset() => Volatile.Write(ref _doneGeneration, -1);

        /// <summary>Consumes the done mark and returns whether to restart for this generation.</summary>
        public bool TryConsumeRestart(bool loopEnabled, bool gateOpen, int generation)
        {
            // The mark is consumed even when the restart is refused, so a closed gate or disabled
            // loop loses it for good.
            var done = Interlocked.Exchange(ref _doneGeneration, -1);
            return done == generation && loopEnabled && gateOpen;
        }
    }
}
