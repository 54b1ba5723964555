using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Core
{
    /// <summary>
    /// Thread-safe store for named float, int, and bool signals with change notification.
    /// </summary>
    public sealed partial class SignalStore
    {
        /// <summary>
        /// Read on every admission, so a changed license limit applies to the next new name.
        /// Nothing here evicts names already admitted when the limit drops.
        /// </summary>
        private readonly Func<int> _maxSignals;
        // Hook invoked once per name under the init lock when a newly registered, not-yet-initialised
        // PLC input (%IX/%IW/%ID/%IL) is marked uninitialised — so a live mirror exporter can refuse
        // to export a value that is really just the zero-initialised start state.
        internal Action<string> RegisterMarkedHook;
        // Hook invoked once per name inside the init write lock when the write lands on a store that
        // does NOT skip notifications, just before the notification is dispatched — so a live
        // mirror's first PLC refresh lands atomically with the no-op dedup.
        internal Action<string> BeforeInitNotifyHook;
        // Hook invoked once per handle AFTER its callback is registered and the subscriber lock is
        // released, so it may safely re-enter the store (second-subscriber guard re-validation).
        internal Action<string> AfterSubscribeHook;
        private readonly ILogger<SignalStore> _logger;
        /// <summary>
        /// Incremented before use, so subscription ids start at 1. Plain and origin subscriptions
        /// share this counter.
        /// </summary>
        private long _nextSubscriptionId;
        /// <summary>
        /// Clear resets this to 0. Registration alone never increments it.
        /// </summary>
        private long _version;

        // Names per owner / owners per name, guarded by _admissionLock. Names that entered
        // unowned via Set/Force are tracked in _unownedAdmissions.
        internal string[] SignalOwners(string name)
        {
            // Returns a copy, so callers never hold the live set outside the lock.
            lock (_admissionLock)
                return _signalOwners.TryGetValue(name, out var owners) ? owners.ToArray() : Array.Empty<string>();
        }

        /// <summary>
        /// Monotonic version stamp, incremented on every mutation (set, remove, clear).
        /// </summary>
        public long Version => Interlocked.Read(ref _version);

        /// <summary>
        /// Number of admitted signal names.
        /// </summary>
        public int AdmittedCount => _admitted.Count;

        /// <summary>
        /// Raised after all signals are cleared via <see cref="Clear"/>.
        /// </summary>
        public event Action Cleared;

        /// <summary>
        /// Raised after a signal is removed via <see cref="Remove"/>.
        /// </summary>
        public event Action<string> Removed;

        /// <summary>
        /// Raised after a signal is (re)registered — i.e. freshly added, or one whose PLC type changed.
        /// Subscribers must check <see cref="GetType"/> for the kinds they care about before reacting.
        /// </summary>
        public event Action<string> Registered;

        /// <summary>
        /// Raised after a signal is renamed via <see cref="Rename"/> — fires at most once per
        /// rename operation, after the store has been fully updated.
        /// </summary>
        public event Action<string, string> Renamed;

        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, string> _types = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Record marks are independent of _values, so a name can be marked before it is
        /// registered.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _recordFlags = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        // Admission state. Independent of _values so that the number of admitted names is
        // bounded by the signal limit.
        private readonly ConcurrentDictionary<string, byte> _admitted = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// This map and the next mirror each other: every (owner, name) pair appears in both, and
        /// they change only under _admissionLock.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _ownerSignals = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, HashSet<string>> _signalOwners = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Names admitted without an owner. Preserves unowned-name bookkeeping across Rename and
        // keeps such names admitted when an owner releases them.
        private readonly HashSet<string> _unownedAdmissions = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _admissionLock = new object();
        private readonly ConcurrentDictionary<string, object> _forced = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, List<Subscription<Action<object>>>> _subscribers = new ConcurrentDictionary<string, List<Subscription<Action<object>>>>();
        private readonly ConcurrentDictionary<string, List<Subscription<Action<object, string>>>> _originSubscribers = new ConcurrentDictionary<string, List<Subscription<Action<object, string>>>>();
        /// <summary>
        /// Holds PLC inputs still waiting for a real value. The IsEmpty checks elsewhere skip the
        /// lookup once every input is initialised.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _uninitialized = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        private readonly object _initLock = new object();
        private readonly object _subscriberLock = new object();
        /// <summary>
        /// Maps subscription id to signal name, so Unsubscribe finds the list without a scan.
        /// Subscribe, Remove, Rename and Clear keep it in step.
        /// </summary>
        private readonly Dictionary<long, string> _subscriptionNames = new Dictionary<long, string>();
        /// <summary>
        /// A tombstoned name is refused by Register, Set, Force and TryInitialize, and skipped by
        /// SetMany.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _tombstones = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// The maximum count of 1 means many changes before a waiter wakes collapse into one
        /// pending wakeup.
        /// </summary>
        private readonly SemaphoreSlim _changedWakeup = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Completes when a signal registration or value change may have made new state available,
        /// or after <paramref name="timeout"/> when nothing changed.
        /// </summary>
        public Task<bool> WaitForChangeAsync(TimeSpan timeout, CancellationToken ct)
            => _changedWakeup.WaitAsync(timeout, ct);

        private void SignalChanged()
        {
            try
            {
                // Release throws SemaphoreFullException when a wakeup is already pending.
                _changedWakeup.Release();
            }
            catch (SemaphoreFullException)
            {
                // A wakeup is already pending. Waits re-read the store after every wakeup.
            }
        }

        public SignalStore(
            ILogger<SignalStore> logger,
            LicenseService licenseService = null)
        {
            _logger = logger;
            // Admission uses the dynamic license policy; without a license service the limit
            // is effectively unlimited.
            _maxSignals = () => licenseService?.MaxSignals ?? int.MaxValue;
        }

        /// <summary>
        /// Constructor for tests: inject a constant signal maximum.
        /// </summary>
        internal SignalStore(ILogger<SignalStore> logger, Func<int> maxSignals)
        {
            _logger = logger;
            // The injected delegate is called on every admission, as in the public constructor.
            _maxSignals = maxSignals;
        }

        /// <summary>
        /// Idempotently declare a signal.
        /// </summary>
        /// <param name="name">Signal name (matched case-sensitively).</param>
        /// <param name="plcType">Logical type name, e.g. <c>"float"</c>.</param>
        /// <param name="initialValue">Value seeded when the signal is freshly created.</param>
        /// <param name="initialized">
        /// True = the caller provides a real initial value (console/test defaults); the signal
        /// is exported immediately. False = a PLC input whose value is a MISSING placeholder
        /// until the first PLC refresh: the initial value is only used to seed the slot.
        /// </param>
        public SignalAdmissionResult Register(string name, string plcType, object initialValue, bool initialized = false,
            bool logChange = false, bool isStatus = false, bool declared = false, bool readOnly = false, bool ofWorker = false, bool preserveExisting = false)
        {
            // isStatus/declared: the value is real; readOnly/ofWorker name a worker-fed signal (writes are gated by the worker).
            initialized |= isStatus || declared;
            // With preserveExisting, an existing type wins over plcType, so typeChanged is false
            // and Registered does not fire for the type.
            if (preserveExisting && _types.TryGetValue(name, out var existingType)) plcType = existingType;
            // Checked before admission, so a tombstoned name never takes an admission slot.
            if (IsTombstoned(name))
            {
                return SignalAdmissionResult.Tombstoned(name);
            }

            // A name first seen here is admitted unowned.
            var admission = Admit(name);
            if (!admission.IsAdmitted)
            {
                return admission;
            }

            // Computed before the overwrite below. A name with no type yet counts as changed.
            var typeChanged = !_types.TryGetValue(name, out var previousType) || !string.Equals(previousType, plcType, StringComparison.Ordinal);
            // The type is replaced even when the value slot already exists, and this happens
            // outside the init lock.
            _types[name] = plcType;
            var added = false;
            // The lock-free check spares existing names the lock. The repeated check under the
            // lock stops two concurrent first registrations from both seeding the value.
            if (!_values.ContainsKey(name))
            {
                lock (_initLock)
                {
                    if (!_values.ContainsKey(name))
                    {
                        // Only "%I" types registered as not initialised get the marker. The hook
                        // runs inside the lock, once per fresh slot.
                        if (!initialized && IsPlcInputType(plcType))
                        {
                            _uninitialized[name] = 0;
                            RegisterMarkedHook?.Invoke(name);
                        }
                        // initialValue only seeds a new slot; it never overwrites an existing
                        // value.
                        _values[name] = initialValue;
                        added = true;
                    }
                }
            }
            // A repeated identical Register is silent. It does not change Version either way.
            if (added || typeChanged)
            {
                if (logChange) _logger.LogDebug("Signal {Name} registered as {Type}", name, plcType);
                Registered?.Invoke(name);
                SignalChanged();
            }
            return admission;
        }

        // --- name admission ---------------------------------------------------------

        /// <summary>
        /// Admission check for a single name. Empty names are invalid. Already-admitted names
        /// stay admitted; unknown names are admitted (without an owner) as long as fewer than
        /// the signal limit are admitted, otherwise they are rejected untouched.
        /// The limit check and the insert run under one lock, so concurrent first-time
        /// names cannot overshoot the cap.
        /// </summary>
        public SignalAdmissionResult Admit(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return SignalAdmissionResult.Invalid(name);
            }
            // Lock-free fast path; the name is checked again under the lock below.
            if (_admitted.ContainsKey(name))
            {
                return SignalAdmissionResult.Success(_maxSignals(), _admitted.Count);
            }
            lock (_admissionLock)
            {
                if (_admitted.ContainsKey(name))
                {
                    return SignalAdmissionResult.Success(_maxSignals(), _admitted.Count);
                }
                var limit = _maxSignals();
                // With limit 5 and 5 admitted, a sixth name is rejected. A limit of 0 rejects
                // every new name.
                if (_admitted.Count >= limit)
                {
                    return AdmissionRejected(limit, [name]);
                }
                _admitted.TryAdd(name, 0);
                // Names admitted here stay admitted when any owner is removed, until Remove or
                // Clear.
                _unownedAdmissions.Add(name);
                return SignalAdmissionResult.Success(limit, _admitted.Count);
            }
        }

        /// <summary>
        /// Admit a name set under an owner. The whole set is rejected when its not-yet-admitted
        /// names do not fit under the signal limit; otherwise every name is admitted and
        /// recorded for the owner.
        /// </summary>
        public SignalAdmissionResult AdmitOwned(string ownerId, IEnumerable<string> names)
        {
            // A blank owner throws, whereas blank names are only dropped.
            if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("Owner id must not be empty.", nameof(ownerId));

            // Blank names are dropped silently instead of rejecting the set.
            var distinct = names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            lock (_admissionLock)
            {
                var notYetAdmitted = distinct.Where(name => !_admitted.ContainsKey(name)).ToArray();
                var limit = _maxSignals();
                // Only new names count. Example: 8 admitted, limit 10, 5 names of which 2 are
                // admitted gives 8 + 3 = 11 > 10, so the whole set is rejected.
                if ((long)_admitted.Count + notYetAdmitted.Length > limit)
                {
                    return AdmissionRejected(limit, notYetAdmitted);
                }
                if (!_ownerSignals.TryGetValue(ownerId, out var ownerNames))
                {
                    _ownerSignals[ownerId] = ownerNames = new HashSet<string>(StringComparer.Ordinal);
                }
                // Already-admitted names in the set are recorded for the owner too; TryAdd leaves
                // their admission as it is.
                foreach (var name in distinct)
                {
                    _admitted.TryAdd(name, 0);
                    ownerNames.Add(name);
                    if (!_signalOwners.TryGetValue(name, out var owners))
                    {
                        _signalOwners[name] = owners = new HashSet<string>(StringComparer.Ordinal);
                    }
                    owners.Add(ownerId);
                }
                return SignalAdmissionResult.Success(limit, _admitted.Count);
            }
        }

        /// <summary>
        /// Remove an owner and release the admissions of names it no longer owns.
        /// </summary>
        public void RemoveOwner(string ownerId)
        {
            lock (_admissionLock)
            {
                // An unknown owner is a no-op.
                if (!_ownerSignals.Remove(ownerId, out var names))
                {
                    return;
                }
                foreach (var name in names)
                {
                    if (_signalOwners.TryGetValue(name, out var owners))
                    {
                        owners.Remove(ownerId);
                        if (owners.Count == 0)
                        {
                            _signalOwners.Remove(name);
                        }
                    }
                    // The admission ends only when no other owner — and not the unowned
                    // admission set — still holds the name.
                    if (!_unownedAdmissions.Contains(name) && !_signalOwners.ContainsKey(name))
                    {
                        _admitted.TryRemove(name, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current value of a signal, or <c>null</c> if not found.
        /// </summary>
        public object Get(string name)
        {
            // A stored null and a missing name both return null.
            return _values.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// Returns the current bool value of a signal, or <c>false</c> if not found or not a bool.
        /// </summary>
        /// <param name="name">Signal name.</param>
        public bool GetBool(string name)
        {
            var value = Get(name);
            return value is bool b && b;
        }

        /// <summary>
        /// Returns the current float value of a signal, or <c>0f</c> if not found or not a float.
        /// </summary>
        /// <param name="name">Signal name.</param>
        public float GetFloat(string name)
        {
            var value = Get(name);
            if (value is float f) return f;
            // A double is narrowed to float, so precision beyond float is lost.
            if (value is double d) return (float)d;
            return 0f;
        }

        /// <summary>
        /// Returns the current int value of a signal, or <c>0</c> if not found or not an int.
        /// </summary>
        /// <param name="name">Signal name.</param>
        public int GetInt(string name)
        {
            var value = Get(name);
            // Only a boxed int is returned. Long, short or float values give 0.
            return value is int i ? i : 0;
        }

        public string GetType(string name)
        {
            return _types.TryGetValue(name, out var type) ? type : null;
        }

        public bool IsRegistered(string name)
        {
            // A name needs both an admission and a value slot. An admission without a value, or a
            // type alone, is not registered.
            return _admitted.ContainsKey(name) && _values.ContainsKey(name);
        }

        /// <summary>
        /// True once a signal has received its first real PLC value (or was registered with an
        /// explicit initial value). Non-PLC declarations are always initialised.
        /// </summary>
        public bool IsInitialized(string name)
        {
            // Unknown names also count as initialised.
            return _uninitialized.IsEmpty || !_uninitialized.ContainsKey(name);
        }

        /// <summary>
        /// Snapshot of PLC input names that are still waiting for their first real value.
        /// </summary>
        public IReadOnlyCollection<string> GetUninitializedNames()
        {
            return _uninitialized.Keys.ToArray();
        }

        /// <summary>
        /// Initial published value for a declared signal. Registration alone may seed a missing
        /// PLC input with an intentional placeholder, so reappearing PLC outputs must publish
        /// the first PLC-backed value to retained subscribers instead of deduplicating against
        /// that placeholder.
        /// </summary>
        public bool TryGetInitialWrite(string name, out object value)
        {
            value = null;
            // Unknown names and inputs still waiting for their first real value both return false.
            if (!_values.TryGetValue(name, out var current) || !IsInitialized(name))
            {
                return false;
            }

            value = current;
            return true;
        }

        /// <summary>
        /// Returns all registered signal names.
        /// </summary>
        public IReadOnlyCollection<string> GetAllNames()
        {
            // Includes placeholder values of uninitialised inputs.
            return _values.Keys.ToList();
        }

        /// <summary>
        /// Returns a point-in-time snapshot of all current signal values.
        /// </summary>
        public Dictionary<string, object> GetAll()
        {
            return new Dictionary<string, object>(_values);
        }

        /// <summary>
        /// Lazily enumerates current signal values without cloning the store. Concurrent
        /// writes may be visible while iteration is in progress.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Snapshot()
        {
            return _values;
        }

        /// <summary>
        /// Returns a snapshot of all current signal types, keyed by signal name.
        /// </summary>
        public Dictionary<string, string> GetAllTypes()
        {
            return new Dictionary<string, string>(_types);
        }

        /// <summary>
        /// Mark or clear whether a signal's changes should be recorded by the Publisher's
        /// RecordingBuffer when recording is active. Runtime state only — never persisted.
        /// </summary>
        public void SetRecorded(string name, bool recorded)
        {
            // Marks are kept whether or not the name is registered. Remove, Rename and Clear drop
            // or move them.
            if (recorded) _recordFlags[name] = 0;
            else _recordFlags.TryRemove(name, out _);
        }

        /// <summary>
        /// Names whose changes are currently marked for recording — the record-set view the
        /// Publisher's recording pump polls instead of receiving a per-marked-change event.
        /// </summary>
        public IReadOnlyCollection<string> GetRecordedSignalNames()
        {
            return _recordFlags.Keys.ToArray();
        }

        /// <summary>
        /// Update a signal's value. No-op if the value is unchanged. No-op while a forced override is active.
        /// </summary>
        public SignalAdmissionResult Set(string name, object value)
        {
            return Set(name, value, null);
        }

        /// <summary>
        /// Update with optional origin attribution. Subscribers registered via
        /// <see cref="SubscribeWithOrigin"/> receive the origin; subscribers registered
        /// via <see cref="Subscribe(string, Action{object})"/> do not.
        /// </summary>
        public SignalAdmissionResult Set(string name, object value, string origin)
        {
            // Checked before admission, so a tombstoned name consumes no slot.
            if (IsTombstoned(name))
            {
                return SignalAdmissionResult.Tombstoned(name);
            }

            var admission = AdmitSet(name);
            if (!admission.IsAdmitted)
            {
                return admission;
            }

            // Unknown or uninitialised names take the locked path, where the first real value is
            // published even when it equals the placeholder.
            if (NeedsInitLock(name))
            {
                if (TryWriteLocked(name, value, force: false, onlyUninitialized: false, out var version))
                {
                    NotifyAfterLockedWrite(name, value, origin, version);
                }
                return admission;
            }

            long newVersion;
            lock (_initLock)
            {
                // A forced name ignores the write but still reports the admission result.
                if (_forced.ContainsKey(name))
                {
                    // Forced signal — ignore the set
                    return admission;
                }
                // Equality is on boxed values, so an int 1 replacing a float 1f still counts as a
                // change.
                if (_values.TryGetValue(name, out var old) && Equals(old, value))
                {
                    return admission;
                }

                _values[name] = value;
                // ConfirmInitialized takes _initLock again; a C# lock is reentrant on the same
                // thread.
                ConfirmInitialized(name);
                // The version is taken under the lock, so for one name versions follow write
                // order.
                newVersion = Interlocked.Increment(ref _version);
            }
            // Notification happens after the lock is released, so callbacks may call back into the
            // store.
            SignalChanged();
            NotifySubscribers(name, value, origin, newVersion);
            return admission;
        }

        /// <summary>
        /// Batch update. No-op if all values unchanged.
        /// </summary>
        public SignalAdmissionResult SetMany(IReadOnlyDictionary<string, object> signals)
        {
            return SetMany(signals, null);
        }

        /// <summary>
        /// Batch update with optional origin attribution. Subscribers registered via
        /// <see cref="SubscribeWithOrigin"/> receive the origin; subscribers registered
        /// via <see cref="Subscribe(string, Action{object})"/> do not.
        /// </summary>
        public SignalAdmissionResult SetMany(IReadOnlyDictionary<string, object> signals, string origin)
        {
            // Tombstoned names are dropped silently and the rest are still applied; Set instead
            // returns Tombstoned.
            if (!_tombstones.IsEmpty)
            {
                signals = WithoutTombstones(signals);
            }

            // Batch admission — nothing is applied when the batch is not admitted.
            var admission = Admit(signals.Keys);
            if (!admission.IsAdmitted)
            {
                return admission;
            }

            var changed = new List<(string Name, object Value, long Version)>();
            foreach (var (name, value) in signals)
            {
                // Each name is written separately, so other threads can observe part of a batch.
                if (NeedsInitLock(name))
                {
                    if (TryWriteLocked(name, value, force: false, onlyUninitialized: false, out var version))
                    {
                        changed.Add((name, value, version));
                    }
                    continue;
                }
                lock (_initLock)
                {
                    if (_forced.ContainsKey(name))
                    {
                        continue;
                    }

                    if (!_values.TryGetValue(name, out var old) || !Equals(old, value))
                    {
                        _values[name] = value;
                        ConfirmInitialized(name);
                        // Each changed name gets its own version.
                        changed.Add((name, value, Interlocked.Increment(ref _version)));
                    }
                }
            }

            // An all-unchanged batch raises no wakeup.
            if (changed.Count == 0) return admission;

            // One wakeup covers the whole batch.
            SignalChanged();
            foreach (var (name, value, version) in changed)
            {
                NotifySubscribers(name, value, origin, version);
            }
            return admission;
        }

        /// <summary>
        /// First-write initialisation: under the init lock, set only signals that are still
        /// uninitialized. The first successful initialisation publishes atomically with the
        /// value change. Signals that already have a real value and
        /// non-PLC declarations are skipped.
        /// </summary>
        /// <returns>The names that were actually initialized by this call.</returns>
        public IReadOnlyList<string> TryInitialize(IReadOnlyDictionary<string, object> values)
        {
            var changed = new List<(string Name, object Value, long Version)>();
            foreach (var (name, value) in values)
            {
                // Unknown names pass IsInitialized, so they are skipped here as well.
                if (IsInitialized(name) || IsTombstoned(name))
                {
                    continue;
                }

                // Only "%I" types are initialised; other names are never written by this method.
                if (_types.TryGetValue(name, out var plcType) && IsPlcInputType(plcType)
                    && TryWriteLocked(name, value, force: false, onlyUninitialized: true, out var version))
                {
                    changed.Add((name, value, version));
                }
            }
            if (changed.Count == 0) return Array.Empty<string>();

            SignalChanged();
            foreach (var (name, value, version) in changed)
            {
                // The hook runs once per name, before that name's subscribers are called.
                BeforeInitNotifyHook?.Invoke(name);
                NotifySubscribers(name, value, null, version);
            }
            return changed.Select(entry => entry.Name).ToArray();
        }

        /// <summary>
        /// Connection-lifecycle reset: names still admitted return to their never-connected
        /// state (missing value and markers) without changing their declaration type or ceiling
        /// admission, so a reconnect refreshes before exporting ordinary mirrors. Returns
        /// the names that were reset, for ownership transfer.
        /// </summary>
        public IReadOnlyList<string> ResetInputs(IEnumerable<string> names)
        {
            List<string> resetNames = null;
            lock (_initLock)
            {
                foreach (var name in names)
                {
                    // The stored value is kept and only the marker is set back. Forced,
                    // already-marked and non-"%I" names are left alone.
                    if (_values.ContainsKey(name) && !_forced.ContainsKey(name)
                        && !_uninitialized.ContainsKey(name)
                        && _types.TryGetValue(name, out var plcType) && IsPlcInputType(plcType))
                    {
                        _uninitialized[name] = 0;
                        (resetNames ??= new List<string>()).Add(name);
                    }
                }
                if (resetNames != null)
                {
                    // One version step covers the whole reset, and no subscriber is notified.
                    Interlocked.Increment(ref _version);
                }
            }
            if (resetNames == null) return Array.Empty<string>();

            SignalChanged();
            return resetNames;
        }

        private static bool IsPlcInputType(string plcType)
        {
            // Case-insensitive, so "%IX0.0" and "%iw4" match and "%QX0.0" does not. Null gives
            // false.
            return plcType?.StartsWith("%I", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// True while a never-initialised PLC input may still need first-write protection.
        /// Plain reads stay lock-free once this returns false.
        /// </summary>
        private bool NeedsInitLock(string name)
        {
            // True for names with no value slot yet, so a first write also goes through the lock.
            return !_values.ContainsKey(name)
                || (!_uninitialized.IsEmpty && _uninitialized.ContainsKey(name));
        }

        /// <summary>
        /// Atomic core of initialisation and forcing: value change, uninitialized clearing and
        /// the version stamp all happen under the init lock, so concurrent initialisers
        /// deduplicate by value and forced values are never shadowed by a stale uninitialized
        /// flag. The notification is emitted by the caller after releasing the lock.
        /// </summary>
        private bool TryWriteLocked(string name, object value, bool force, bool onlyUninitialized, out long version)
        {
            version = 0;
            lock (_initLock)
            {
                var initializing = _uninitialized.ContainsKey(name);
                // An initialise-only write needs both the marker and a value slot.
                if (onlyUninitialized && (!initializing || !_values.ContainsKey(name)))
                {
                    return false;
                }
                // The forced value is recorded before the dedup below, so an equal value still
                // becomes forced.
                if (force)
                {
                    _forced[name] = value;
                }
                else if (_forced.ContainsKey(name))
                {
                    return false;
                }

                // Dedup is skipped while initialising. A placeholder 0 followed by a first PLC
                // read of 0 is still published.
                if (!initializing && _values.TryGetValue(name, out var old) && Equals(old, value))
                {
                    return false;
                }
                _values[name] = value;
                if (initializing)
                {
                    _uninitialized.TryRemove(name, out _);
                }
                version = Interlocked.Increment(ref _version);
            }
            return true;
        }

        private void NotifyAfterLockedWrite(string name, object value, string origin, long version)
        {
            SignalChanged();
            BeforeInitNotifyHook?.Invoke(name);
            NotifySubscribers(name, value, origin, version);
        }

        private void NotifySubscribers(string name, object value, string origin, long version)
        {
            List<Subscription<Action<object>>> plainSnapshot;
            List<Subscription<Action<object, string>>> originSnapshot;

            lock (_subscriberLock)
            {
                // Lists are copied under the lock, so callbacks run unlocked and subscribing or
                // unsubscribing during dispatch does not affect this round.
                plainSnapshot = _subscribers.TryGetValue(name, out var plainList) && plainList.Count > 0
                    ? new List<Subscription<Action<object>>>(plainList)
                    : null;
                originSnapshot = _originSubscribers.TryGetValue(name, out var originList) && originList.Count > 0
                    ? new List<Subscription<Action<object, string>>>(originList)
                    : null;
            }

            if (plainSnapshot != null)
            {
                foreach (var subscription in plainSnapshot)
                {
                    // A version older than the last one delivered to this subscription is dropped.
                    if (!subscription.Admit(version))
                    {
                        continue;
                    }
                    try
                    {
                        // A throwing callback is logged, and the remaining subscribers still run.
                        subscription.Callback(value);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Signal subscriber threw for {SignalName}", name);
                    }
                }
            }

            // Plain subscribers always run before origin subscribers for the same change.
            if (originSnapshot != null)
            {
                foreach (var subscription in originSnapshot)
                {
                    if (!subscription.Admit(version))
                    {
                        continue;
                    }
                    try
                    {
                        subscription.Callback(value, origin);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Origin signal subscriber threw for {SignalName}", name);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribe to changes for a single signal. Callback fires after every change.
        /// Signal name is matched case-sensitively. Callback subscribers do NOT receive origin.
        /// </summary>
        /// <returns>An IDisposable-style unsubscribe action.</returns>
        public Action Subscribe(string name, Action<object> callback)
        {
            var id = SubscribeWithId(name, callback);
            // Unsubscribe is idempotent (an absent id is a no-op), so holders may call it
            // more than once.
            return () => Unsubscribe(id);
        }

        /// <summary>
        /// Subscribe without receiving an unsubscribe action. Use <see cref="Unsubscribe"/>
        /// with the returned id to remove the subscription later.
        /// </summary>
        /// <returns>The subscription id.</returns>
        public long SubscribeWithId(string name, Action<object> callback)
        {
            // The id counter is shared with SubscribeWithOrigin, so keys in _subscriptionNames are
            // unique across both kinds.
            var subscription = new Subscription<Action<object>>(
                Interlocked.Increment(ref _nextSubscriptionId),
                callback);
            lock (_subscriberLock)
            {
                if (!_subscribers.TryGetValue(name, out var list))
                {
                    list = new List<Subscription<Action<object>>>();
                    _subscribers[name] = list;
                }
                list.Add(subscription);
                _subscriptionNames[subscription.Id] = name;
            }
            // The hook runs after the lock is released, so it may re-enter the store.
            AfterSubscribeHook?.Invoke(name);
            return subscription.Id;
        }

        /// <summary>
        /// Unsubscribe a single subscription by its id (returned from <see cref="SubscribeWithId"/>).
        /// </summary>
        public void Unsubscribe(long subscriptionId)
        {
            lock (_subscriberLock)
            {
                // An unknown or already-removed id is a no-op.
                if (!_subscriptionNames.Remove(subscriptionId, out var name))
                {
                    return;
                }
                if (_subscribers.TryGetValue(name, out var list))
                {
                    // Both lists are searched, because the id may belong to either kind.
                    list.RemoveAll(s => s.Id == subscriptionId);
                }
                if (_originSubscribers.TryGetValue(name, out var originList))
                {
                    originList.RemoveAll(s => s.Id == subscriptionId);
                }
            }
        }

        /// <summary>
        /// Subscribe receiving (value, origin). Used by the publisher to forward updates
        /// to all clients except the one that originated them, preventing echo loops.
        /// </summary>
        public Action SubscribeWithOrigin(string name, Action<object, string> callback)
        {
            var subscription = new Subscription<Action<object, string>>(
                Interlocked.Increment(ref _nextSubscriptionId),
                callback);
            lock (_subscriberLock)
            {
                if (!_originSubscribers.TryGetValue(name, out var list))
                {
                    list = new List<Subscription<Action<object, string>>>();
                    _originSubscribers[name] = list;
                }
                list.Add(subscription);
                _subscriptionNames[subscription.Id] = name;
            }
            AfterSubscribeHook?.Invoke(name);
            var subscriptionId = subscription.Id;
            return () => Unsubscribe(subscriptionId);
        }

        /// <summary>
        /// Number of registered origin-aware subscribers (value + origin) for a signal.
        /// </summary>
        public int GetOriginSubscriberCount(string name)
        {
            lock (_subscriberLock)
            {
                return _originSubscribers.TryGetValue(name, out var list) ? list.Count : 0;
            }
        }

        /// <summary>
        /// Number of registered plain subscribers (value only) for a signal.
        /// </summary>
        public int GetSubscriberCount(string name)
        {
            lock (_subscriberLock)
            {
                return _subscribers.TryGetValue(name, out var list) ? list.Count : 0;
            }
        }

        /// <summary>
        /// Force a signal to a fixed value. All subsequent Set calls are ignored until Unforce is called.
        /// </summary>
        public SignalAdmissionResult Force(string name, object value)
        {
            if (IsTombstoned(name))
            {
                return SignalAdmissionResult.Tombstoned(name);
            }

            var admission = AdmitSet(name);
            if (!admission.IsAdmitted)
            {
                return admission;
            }

            if (NeedsInitLock(name))
            {
                // On the locked path the forced value is recorded even when the write is
                // deduplicated.
                if (TryWriteLocked(name, value, force: true, onlyUninitialized: false, out var version))
                {
                    NotifyAfterLockedWrite(name, value, null, version);
                }
                return admission;
            }

            long newVersion;
            lock (_initLock)
            {
                // Mark as forced first so concurrent Set calls see it immediately
                _forced[name] = value;
                // The name becomes forced even when the value is unchanged; subscribers are then
                // not notified.
                if (_values.TryGetValue(name, out var old) && Equals(old, value))
                {
                    return admission;
                }
                _values[name] = value;
                newVersion = Interlocked.Increment(ref _version);
            }
            SignalChanged();
            NotifySubscribers(name, value, null, newVersion);
            return admission;
        }

        /// <summary>
        /// Remove a signal's forced state, allowing normal Set calls to resume. Does not restore the previous value.
        /// </summary>
        public void Unforce(string name)
        {
            // The current value stays. No version step, notification or wakeup follows.
            _forced.TryRemove(name, out _);
        }

        /// <summary>
        /// Returns true if the signal is currently forced.
        /// </summary>
        public bool IsForced(string name)
        {
            return _forced.ContainsKey(name);
        }

        /// <summary>
        /// Returns a snapshot of all currently forced signals and their values.
        /// </summary>
        public Dictionary<string, object> GetForced()
        {
            return new Dictionary<string, object>(_forced);
        }

        /// <summary>
        /// Removes a signal and its forced state entirely.
        /// Increments <see cref="Version"/> and fires <see cref="Removed"/>.
        /// </summary>
        /// <returns><c>true</c> if the signal existed; <c>false</c> if it was unknown (no-op).</returns>
        public bool Remove(string name)
        {
            bool removed;
            // Value and marker go together under the init lock, so no reader sees a marker without
            // its value.
            lock (_initLock)
            {
                removed = _values.TryRemove(name, out _);
                _uninitialized.TryRemove(name, out _);
            }
            // Type, force and record marks are dropped even when no value existed.
            _types.TryRemove(name, out _);
            _forced.TryRemove(name, out _);
            _recordFlags.TryRemove(name, out _);

            // Existing unsubscribe actions for these ids become no-ops.
            lock (_subscriberLock)
            {
                if (_subscribers.TryRemove(name, out var removedSubs))
                {
                    foreach (var s in removedSubs) _subscriptionNames.Remove(s.Id);
                }
                if (_originSubscribers.TryRemove(name, out var removedOriginSubs))
                {
                    foreach (var s in removedOriginSubs) _subscriptionNames.Remove(s.Id);
                }
            }

            // The admission ends even for owned names. Each owner loses the name, but an owner
            // whose set becomes empty stays in _ownerSignals.
            lock (_admissionLock)
            {
                // The admitted-count registry must not keep a removed-but-admitted entry.
                _admitted.TryRemove(name, out _);
                _unownedAdmissions.Remove(name);
                if (_signalOwners.Remove(name, out var owners))
                {
                    foreach (var owner in owners)
                    {
                        if (_ownerSignals.TryGetValue(owner, out var ownerNames))
                        {
                            ownerNames.Remove(name);
                        }
                    }
                }
            }

            // Version and Removed change only when a value existed; the cleanup above runs
            // regardless.
            if (!removed) return false;

            Interlocked.Increment(ref _version);
            Removed?.Invoke(name);
            SignalChanged();
            return true;
        }

        /// <summary>
        /// Validates a proposed rename. Returns an error message when the target name is already
        /// registered (values, declared types, or force override), otherwise null.
        /// Renaming a name to itself is always allowed.
        /// </summary>
        public string CheckRename(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return "Signal names must not be empty.";

            if (string.Equals(oldName, newName, StringComparison.Ordinal))
                return null;

            // Only a value, type or force state on the target blocks the rename. An admission or
            // subscribers alone do not.
            if (_values.ContainsKey(newName) || _types.ContainsKey(newName) || _forced.ContainsKey(newName))
                return "Signal '" + newName + "' is already registered.";

            return null;
        }

        /// <summary>
        /// Renames a signal: value, declared type, force state, pending recording marks,
        /// update subscribers and origin subscribers all move to the new name. A pending
        /// tombstone on the target name is cleared first (an explicit rename means the
        /// name is reused intentionally), and the old name is tombstoned. Increments
        /// <see cref="Version"/> and fires <see cref="Renamed"/> once.
        /// </summary>
        /// <returns><c>true</c> if the value, type or force state moved; <c>false</c> if none
        /// of those concerned the old name.</returns>
        /// <exception cref="InvalidOperationException">Name empty or target already registered.</exception>
        public bool Rename(string oldName, string newName)
        {
            // A same-name rename returns before anything is tombstoned.
            if (string.Equals(oldName, newName, StringComparison.Ordinal))
                return false;

            var error = CheckRename(oldName, newName);
            if (error != null)
                throw new InvalidOperationException(error);

            // The target's tombstone is cleared before anything moves, so the renamed name can be
            // written at once.
            _tombstones.TryRemove(newName, out _);
            var any = false;
            lock (_initLock)
            {
                // The old name is tombstoned so an immediate catch-up write does not silently
                // re-register it right after the rename.
                _tombstones[oldName] = 0;
                if (_values.TryRemove(oldName, out var value))
                {
                    // The uninitialised marker moves with the value.
                    if (_uninitialized.TryRemove(oldName, out _))
                        _uninitialized[newName] = 0;
                    _values[newName] = value;
                    any = true;
                }
                if (_forced.TryRemove(oldName, out var forced))
                {
                    _forced[newName] = forced;
                    any = true;
                }
            }
            // The type moves outside the init lock.
            if (_types.TryRemove(oldName, out var type))
            {
                _types[newName] = type;
                any = true;
            }
            if (_recordFlags.TryRemove(oldName, out _))
                _recordFlags[newName] = 0;

            // Subscribers are appended to any list the target already has, and their ids are
            // remapped so Unsubscribe finds them.
            lock (_subscriberLock)
            {
                if (_subscribers.TryRemove(oldName, out var plainList))
                {
                    if (!_subscribers.TryGetValue(newName, out var target))
                        _subscribers[newName] = target = new List<Subscription<Action<object>>>();
                    foreach (var subscription in plainList)
                    {
                        target.Add(subscription);
                        _subscriptionNames[subscription.Id] = newName;
                    }
                }
                if (_originSubscribers.TryRemove(oldName, out var originList))
                {
                    if (!_originSubscribers.TryGetValue(newName, out var target))
                        _originSubscribers[newName] = target = new List<Subscription<Action<object, string>>>();
                    foreach (var subscription in originList)
                    {
                        target.Add(subscription);
                        _subscriptionNames[subscription.Id] = newName;
                    }
                }
            }

            lock (_admissionLock)
            {
                // The admission slot moves rather than doubles. If newName was already admitted,
                // the count drops by one.
                if (_admitted.TryRemove(oldName, out var admission))
                    _admitted.TryAdd(newName, admission);
                if (_unownedAdmissions.Remove(oldName))
                    _unownedAdmissions.Add(newName);
                if (_signalOwners.Remove(oldName, out var owners))
                {
                    _signalOwners[newName] = owners;
                    foreach (var owner in owners)
                    {
                        if (_ownerSignals.TryGetValue(owner, out var ownerNames))
                        {
                            ownerNames.Remove(oldName);
                            ownerNames.Add(newName);
                        }
                    }
                }
            }

            // A write already past its tombstone check can still land on oldName after the first
            // move; this sweep removes it.
            lock (_initLock)
            {
                _values.TryRemove(oldName, out _);
                _uninitialized.TryRemove(oldName, out _);
            }

            // Version steps even when nothing moved.
            Interlocked.Increment(ref _version);
            // Removed and Registered fire only if a value, type or force state moved; Renamed
            // always fires.
            if (any)
            {
                Removed?.Invoke(oldName);
                Registered?.Invoke(newName);
            }
            Renamed?.Invoke(oldName, newName);
            SignalChanged();
            return any;
        }

        /// <summary>
        /// True when <paramref name="name"/> is tombstoned. A tombstoned name is
        /// never (re)admitted until an explicit <see cref="Rename"/> to it or
        /// <see cref="ClearTombstones"/> clears the tombstone.
        /// </summary>
        public bool IsTombstoned(string name) => !_tombstones.IsEmpty && _tombstones.ContainsKey(name);

        /// <summary>
        /// Clears every tombstone, e.g. at the start of an update upload, so a
        /// replacement publishing a tombstoned name still runs live.
        /// </summary>
        public void ClearTombstones() => _tombstones.Clear();

        private IReadOnlyDictionary<string, object> WithoutTombstones(IReadOnlyDictionary<string, object> signals)
        {
            var any = false;
            foreach (var name in signals.Keys)
            {
                // Scanned first, so the input is returned without a copy when no key is
                // tombstoned.
                if (_tombstones.ContainsKey(name)) { any = true; break; }
            }
            if (!any) return signals;
            // The copy uses ordinal keys whatever comparer the input had.
            var clean = new Dictionary<string, object>(signals.Count, StringComparer.Ordinal);
            foreach (var (name, value) in signals)
            {
                if (!_tombstones.ContainsKey(name)) clean[name] = value;
            }
            return clean;
        }

        /// <summary>
        /// Reset all values, types, force map, admissions and subscribers. Resets <see cref="Version"/> to 0 and fires <see cref="Cleared"/>.
        /// </summary>
        public void Clear()
        {
            lock (_initLock)
            {
                _values.Clear();
                _uninitialized.Clear();
            }
            _types.Clear();
            _forced.Clear();
            _recordFlags.Clear();

            lock (_admissionLock)
            {
                _admitted.Clear();
                _ownerSignals.Clear();
                _signalOwners.Clear();
                _unownedAdmissions.Clear();
            }

            lock (_subscriberLock)
            {
                _subscribers.Clear();
                _originSubscribers.Clear();
                _subscriptionNames.Clear();
            }
            // Disconnect clears the daemon store's name registry, so create state alone cannot
            // distinguish current names from pre-restart client memory. Clear tombstones too so
            // a same-run update upload does not reject those replacement names forever.
            _tombstones.Clear();

            // Subscribers are already cleared. A kept subscription would otherwise reject every
            // version below the one it last saw.
            Interlocked.Exchange(ref _version, 0);
            Cleared?.Invoke();
            SignalChanged();
        }

        // --- name admission core -------------------------------------------

        /// <summary>
        /// Admission decision for the Set/Force paths. Already-admitted names are always
        /// allowed; other names go through <see cref="Admit(string)"/>.
        /// </summary>
        private SignalAdmissionResult AdmitSet(string name)
        {
            // This lock-free fast path is for names already admitted.
            return _admitted.ContainsKey(name)
                ? SignalAdmissionResult.Success(_maxSignals(), _admitted.Count)
                : Admit(name);
        }

        private SignalAdmissionResult AdmissionRejected(int limit, IReadOnlyList<string> context)
        {
            // The Attempted placeholder carries the current admitted count, not the number of
            // names rejected.
            _logger.LogWarning(
                "Signal limit reached ({MaxSignals}); {Attempted} signal(s) currently admitted, rejecting new signal name(s): {Names}",
                limit,
                _admitted.Count,
                string.Join(", ", context));
            return SignalAdmissionResult.LimitReached(limit, _admitted.Count, context);
        }

        private void ConfirmInitialized(string name)
        {
            // Lock-free check first. The lock below is re-entered from Set while _initLock is
            // held.
            if (_uninitialized.IsEmpty || !_uninitialized.ContainsKey(name))
            {
                return;
            }
            lock (_initLock)
            {
                _uninitialized.TryRemove(name, out _);
            }
        }

        private sealed class Subscription<T> where T : Delegate
        {
            /// <summary>
            /// Starting at MinValue lets the first version through.
            /// </summary>
            private long _lastSeen = long.MinValue;

            public Subscription(long id, T callback)
            {
                Id = id;
                Callback = callback;
            }

            public long Id { get; }
            public T Callback { get; }

            // Monotonic admission: deliver only versions not older than the last one delivered to
            // this subscription. Older versions (reordered attempts) are skipped by tracking the
            // per-subscription maximum.
            public bool Admit(long version)
            {
                long previous;
                do
                {
                    previous = Interlocked.Read(ref _lastSeen);
                    // An equal version is still delivered; only strictly older ones are skipped.
                    if (version < previous)
                    {
                        return false;
                    }
                }
                while (Interlocked.CompareExchange(ref _lastSeen, version, previous) != previous);
                return true;
            }
        }
    }
}
