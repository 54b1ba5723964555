using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using dalnebex.Connect.Config;
using dalnebex.Connect.Api;
using dalnebex.Connect.Workers;
using dalnebex.Connect.Core;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.WinmodY200;

public sealed class WinmodY200Worker : WorkerBase, IDiscoveryCapable
{
	private readonly InterfaceConfig _config;
	private readonly SignalStore _store;
	private readonly ILogger<WinmodY200Worker> _logger;
	/// <summary>
	/// Both flags are only touched on the worker task, so they need no atomics.
	/// </summary>
	private bool _issuesDirty; // toggled on the worker task only
	private bool _writeGateWarned;

	// Connection state (worker task only).
	private MemoryMappedFile? _file;
	private MemoryMappedViewAccessor? _accessor;
	private Mutex? _mutex;
	private string? _mmfName;
	private string? _mutexName;
	private long _capacity;
	private Y200Layout.Header _header;

	// Diagnostics (read cross-thread by the API / web → atomics).
	private long _cycles, _mutexTimeouts, _consecutiveMutexTimeouts, _abandonedMutex;
	private DateTime? _lastMutexTimeoutUtc;

	// Keep-alive watchdog — worker task writes these, status page reads them
	private long _keepAliveTimeouts;
	internal TimeProvider HeartbeatClock { set => _heartbeat = new HeartbeatWatchdog(value); }

	private sealed class Field
	{
		public required string Name { get; init; }
		public required Y200Address Address { get; init; }
		public bool IsJoint { get; init; }
		public bool Active { get; set; } = true;   // false once it no longer fits
		public bool HasAllowed { get; set; }
		public object? Allowed { get; set; }       // input staging — worker task only
	}

	private readonly List<Field> _inputs = [];     // web → PLC
	private readonly List<Field> _outputs = [];    // PLC → web

	// Web writes land on the ThreadPool (SignalStore contract) → only these cross threads.
	private readonly ConcurrentDictionary<string, object?> _pendingWrites = new(StringComparer.Ordinal);
	private readonly Dictionary<string, object?> _batch = new(StringComparer.Ordinal); // reused each cycle

	// Issue-reporting compile-time signal which could not be processed correctly
	private IReadOnlyList<SignalIssue> _compileIssues = [];

	// Issue-reporting runtime signal which could not be processed correctly
	private readonly Dictionary<string, SignalIssue> _runtimeIssues
		= new(StringComparer.Ordinal); // composite key → issue, for status display and clearing

	// Keep-alive watchdog on the PLC's cycle counter
	private HeartbeatWatchdog _heartbeat = new(null);
	/// <summary>
	/// This is read cross-thread. Before the first connect, the mutex name is resolved from the
	/// settings.
	/// </summary>
	public override object? StatusDetails => _config.WinmodY200 is { } s
		? new
		{
			sharedMemoryName = s.SharedMemoryName,
			mutexName = _mutexName ?? ResolveMutexName(s),
			mapped = _accessor != null,
			mapSize = Interlocked.Read(ref _capacity),
			headerSize = _header.Size,
			headerVersion = _header.Version,
			numDrivers = _header.NumDrivers,
			tickCount = _header.TickCount,
			cycleCounter = _header.CycleCounter,
			inputFields = _inputs.Count,
			outputFields = _outputs.Count,
			cycles = Interlocked.Read(ref _cycles),
			mutexTimeoutMs = s.MutexTimeoutMs,
			mutexTimeouts = Interlocked.Read(ref _mutexTimeouts),
			consecutiveMutexTimeouts = Interlocked.Read(ref _consecutiveMutexTimeouts),
			lastMutexTimeoutUtc = _lastMutexTimeoutUtc,
			abandonedMutex = Interlocked.Read(ref _abandonedMutex),
			keepAliveSeconds = s.KeepAliveSeconds,
			keepAliveTimeouts = Interlocked.Read(ref _keepAliveTimeouts),
		}
		: null;
	protected override int ReconnectDelaySec => _config.ReconnectDelaySec;


	public WinmodY200Worker(
		InterfaceConfig config, 
		SignalStore store, 
		ILogger<WinmodY200Worker> logger) : base(logger)
	{
		_config = config;
		_store = store;
		_logger = logger;
	}
	public override string WorkerName => nameof(WinmodY200Worker) + ">" + _config.Id;

	// Seam beneath the OS call: named memory-mapped files exist only on Windows; tests hand in a map they create.
	internal Func<string, MemoryMappedFile> OpenSegment { get; set; } =
		name => MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
	public string InterfaceId => _config.Id;

	/// <summary>
	/// A blank MutexName means the trimmed segment name plus the default suffix.
	/// </summary>
	internal static string ResolveMutexName(WinmodY200Settings settings) =>
		string.IsNullOrWhiteSpace(settings.MutexName)
			? settings.SharedMemoryName.Trim() + Y200Layout.DefaultMutexSuffix
			: settings.MutexName.Trim();
	internal bool ShouldWriteToPlc =>
	    _config.AllowWebToPlc && HasWriteSeat;

	protected override Task ConnectAsync(CancellationToken ct)
	{
		var settings = _config.WinmodY200
			?? throw new Exception($"{WorkerName}: missing WinMod Y200 settings");

		if (string.IsNullOrWhiteSpace(settings.SharedMemoryName))
			throw new Exception($"{WorkerName}: sharedMemoryName is required");
		// Ranges are checked at connect, so a bad value fails the connect instead of a cycle.
		if (settings.MutexTimeoutMs is < 1 or > 60_000)
			throw new Exception($"{WorkerName}: mutexTimeoutMs must be 1..60000 (got {settings.MutexTimeoutMs})");
		if (settings.KeepAliveSeconds is < 0 or > 3_600)
			throw new Exception($"{WorkerName}: keepAliveSeconds must be 0..3600 (got {settings.KeepAliveSeconds})");

		var mmfName = settings.SharedMemoryName.Trim();
		var mutexName = ResolveMutexName(settings);
		_mmfName = mmfName;
		_mutexName = mutexName;
		
		// This runs on every connect, rebuilding subscriptions and pending writes, so a redial
		// re-seeds the initial writes.
		CompileSignals();
		
		try { _file = OpenSegment(mmfName); }
		catch (PlatformNotSupportedException ex)
		{
			throw new Exception($"shared-memory segment '{mmfName}': named shared memory is available on Windows only", ex);
		}
		catch (FileNotFoundException ex)
		{
			throw new Exception($"shared-memory segment '{mmfName}' not found - ctrlX app not built against " +
			                    "WinMod_Y200_interface, not deployed, or not yet initialized", ex);
		}
		catch (UnauthorizedAccessException ex)
		{
			throw new Exception($"cannot open shared-memory segment '{mmfName}' - the connect service may need " +
			                    "ctrlX file access and/or the sandbox groups aligned", ex);
		}

		_accessor = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
		var capacity = _accessor.Capacity;
		// At least the 84-byte header must exist before ReadHeader is called below.
		if (capacity < 84)
			throw new Exception($"shared-memory segment '{mmfName}' is {capacity} bytes - smaller than the {84}-byte header");

		try { _mutex = Mutex.OpenExisting(mutexName); }
		catch (WaitHandleCannotBeOpenedException ex)
		{
			throw new Exception($"cross-process mutex '{mutexName}' not found for '{mmfName}' - the app creates it together with the segment " +
			                    "(required for safe access); check the app's named_sync_objects", ex);
		}
		catch (UnauthorizedAccessException ex)
		{
			throw new Exception($"cannot open mutex '{mutexName}' - ACL/ownership preventing access", ex);
		}

		// StatusDetails reads this from other threads.
		Interlocked.Exchange(ref _capacity, capacity);
		// The check runs before the first exchange, so fields past the end are never read or
		// written, and their pending writes are dropped.
		ApplyCapacity(capacity); // re-check the compiled fields against this segment
		_header = Y200Layout.ReadHeader(_accessor);
		Interlocked.Exchange(ref _consecutiveMutexTimeouts, 0);
		_heartbeat.Reset();

		_logger.LogInformation(
			"{Worker}: mapped '{SharedMemory}' - capacity {Capacity} B, header size {HeaderSize} B, version {Version}, " +
			"drivers {Drivers}; {InputCount} write fields, {OutputCount} read fields",
			WorkerName, mmfName, capacity, _header.Size, _header.Version, _header.NumDrivers, _inputs.Count, _outputs.Count);
		
		return Task.CompletedTask;
	}
	
	protected override async Task ProcessAsync(CancellationToken ct)
	{
		// Read refs directly (not the _accessor/_mutex fields) so a concurrent Disconnect→null can't NRE mid-cycle.
		var accessor = _accessor;
		var mutex = _mutex;
		if (accessor == null || mutex == null)
			throw new Exception($"{WorkerName}: not connected");


		// There must be no await between acquiring and ReleaseMutex, because a Mutex can only be
		// released by the thread that owns it.
		if (!TryAcquire(mutex, _config.WinmodY200?.MutexTimeoutMs ?? 1000))
		{
			// Transient — skip, never fault. Log only the first timeout of a run.
			Interlocked.Increment(ref _mutexTimeouts);
			var run = Interlocked.Increment(ref _consecutiveMutexTimeouts);
			_lastMutexTimeoutUtc = DateTime.UtcNow;
			if (run == 1)
				_logger.LogWarning("{Worker}: timed out acquiring '{Mutex}' after {TimeoutMs}ms " +
				               "(skipping; possible hang, demo load, or an orphaned lock held by a crashed app)",
				               WorkerName, _mutexName, _config.WinmodY200?.MutexTimeoutMs);
			// The delay keeps a held mutex from turning into a busy retry loop. Math.Max keeps a
			// zero or negative UpdateCycleMs at a minimum of 1 ms.
			await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
			return;
		}

		try
		{
			// Exchange both resets the run and reports whether there was one, so the recovery
			// message is logged once per run. It pairs with the run == 1 warning above.
			if (Interlocked.Exchange(ref _consecutiveMutexTimeouts, 0) > 0)
				_logger.LogInformation("{Worker}: mutex reacquired - exchange resumed", WorkerName);
			ExchangeUnderMutex(accessor);
		}
		finally
		{
			mutex.ReleaseMutex();
		}

		// _batch is filled under the mutex in ReadOutputs. Store subscribers run here, so they
		// cannot lengthen how long the PLC side is locked out.
		if (_batch.Count > 0)
			_store.SetMany(_batch); // published outside the mutex
		PublishIssuesIfChanged();

		Interlocked.Increment(ref _cycles);
		CheckKeepAlive();
		await Task.Delay(Math.Max(1, _config.UpdateCycleMs), ct);
	}

	protected override Task DisconnectAsync()
	{
		// Unsubscribing first stops callbacks from refilling _pendingWrites after the clear.
		ClearStoreSubscriptions();
		_pendingWrites.Clear();
		try { _accessor?.Dispose(); } catch { }
		try { _file?.Dispose(); } catch { }
		try { _mutex?.Dispose(); } catch { }
		// ProcessAsync works on local copies, so nulling these here cannot break a cycle that is
		// already running.
		_accessor = null;
		_file = null;
		_mutex = null;
		ClearFault(); // clean redial — don't carry the fault into the idle status (UI read once)
		return Task.CompletedTask;
	}

	// Faults once the PLC header stops showing a new cycle for keepAlive seconds
	private void CheckKeepAlive()
	{
		var secs = _config.WinmodY200?.KeepAliveSeconds ?? 0;
		// CycleCounter fills the high 32 bits and TickCount the low 32, so a change in either one
		// counts as progress. For example, cycle 5 and tick 1000 give (5 << 32) | 1000 =
		// 21474837480.
		var token = ((long)_header.CycleCounter << 32) | _header.TickCount;
		// A stall throws out of ProcessAsync, which faults the cycle. This happens after the mutex
		// is released and the batch is published.
		if (!_heartbeat.Observe(token, TimeSpan.FromSeconds(secs), out var stalled)) return;
		Interlocked.Increment(ref _keepAliveTimeouts);
		throw new Exception($"PLC heartbeat stalled for {stalled.TotalSeconds:0.#}s (no new cycle within keepAliveSeconds={secs}) - " +
		                    "is the MXD700 control task being executed in the IDE? Redialing.");
	}

	// Wait or skip if the mutex is held
	private bool TryAcquire(Mutex mutex, int timeoutMs)
	{
		// WaitOne returns false on timeout. An abandoned mutex still belongs to this thread, so it
		// must be treated as acquired and released in the caller's finally.
		try { return mutex.WaitOne(timeoutMs); }
		catch (AbandonedMutexException) // prior holder died without releasing; ownership passes to us
		{ 
			Interlocked.Increment(ref _abandonedMutex);
			_logger.LogWarning("{Worker}: mutex '{Mutex}' abandoned by prior owner - acquired, proceeding", WorkerName, _mutexName);
			return true;
		}
	}

	// Transfer data while holding the mutex.
	private void ExchangeUnderMutex(MemoryMappedViewAccessor accessor)
	{
		_header = Y200Layout.ReadHeader(accessor);
		// FlushWrites must run before WriteInputs so values that arrived since the last cycle
		// reach the segment in this same cycle.
		FlushWrites();
		WriteInputs(accessor);
		ReadOutputs(accessor);
	}

	// Test hook: compile the signals and check them against the given capacity.
	internal void CompileSignalsForTest(long capacity = long.MaxValue)
	{
		CompileSignals();
		ApplyCapacity(capacity);
	}
	
	
	// for test-observability.
	internal int PendingWriteCount => _pendingWrites.Count;
	internal int InputFieldCount => _inputs.Count(f => f.Active);
	internal int OutputFieldCount => _outputs.Count(f => f.Active);
	internal long? PositionOf(string name) =>
		_inputs.Concat(_outputs).FirstOrDefault(f => f.Name == name && f.Active) is { } field
			? field.Address.Position : null;


	// Builds the input/output fields from the configured signals
	private void CompileSignals()
	{
		_inputs.Clear();
		_outputs.Clear();
		_pendingWrites.Clear();
		_runtimeIssues.Clear();
		ClearStoreSubscriptions();

		var issues = new List<SignalIssue>();

		foreach (var sig in _config.Signals)
		{
			// An empty ProtocolAddress falls back to the name. This matches the empty
			// ProtocolAddress that discovered signals get.
			var raw = string.IsNullOrWhiteSpace(sig.ProtocolAddress) ? sig.Name : sig.ProtocolAddress!;

			if (!Y200AddressParser.TryParse(raw, out var parsed, out var parseErr)) {
				// Keep the signal alive for Web with a placeholder wire type
				var placeholder = SignalDirection.HasDirection(sig.Type) ? sig.Type : Y200Wire.Real;
				// The signal is registered even when its address fails to parse, so it still
				// exists in the store. Types without a direction fall back to Real.
				_store.Register(sig.Name, placeholder, SignalValues.Default(placeholder), declared: false);
				_logger.LogWarning("{Worker}: Signal '{Signal}' is skipped - {Reason}", WorkerName, sig.Name, parseErr);
				issues.Add(new SignalIssue(sig.Name, SignalIssueKind.AddressInvalid, parseErr!)); //  → UI
				continue;
			}

			// Address kind and signal type must agree, otherwise the signal is skipped.
			var effective = Y200AddressParser.EffectiveWireType(parsed!, sig.Type);
			// The signal is registered before the kind check, so a conflicting signal stays
			// visible with its effective type.
			_store.Register(sig.Name, effective, SignalValues.Default(effective), declared: false);
			if (!Y200AddressParser.KindMatches(parsed!, effective)) {
				var msg = $"address '{parsed!.Normalized}' is {Y200Address.TypeName(parsed.Type)} but signal type '{effective}' implies "
				          + "a different location kind";
				_logger.LogWarning("{Worker}: Signal '{Signal}' is skipped - {Reason}.", WorkerName, sig.Name, msg);
				issues.Add(new SignalIssue(sig.Name, SignalIssueKind.KindConflict, msg)); //  → UI
				continue;
			}

			var field = new Field
			{
				Name = sig.Name,
				Address = parsed!,
				IsJoint = parsed!.Type == Y200ValueType.Real && Y200Layout.IsJointName(sig.Name),
			};

			if (Y200AddressParser.IsWrite(effective))
			{
				_inputs.Add(field);
				var name = sig.Name;
				// The callback runs on the ThreadPool, so it only touches the concurrent
				// dictionary, and a newer value overwrites an older one.
				StoreUnsubscribes.Add(_store.Subscribe(name, v => _pendingWrites[name] = v)); // latest wins
				// TryAdd lets a value already delivered by the subscription win over the initial
				// seed.
				if (_store.TryGetInitialWrite(name, out var seed) && seed != null)
					_pendingWrites.TryAdd(name, seed);
			}
			else
				_outputs.Add(field);
		}
		_compileIssues = issues;
		SetSignalIssues(issues);
		_issuesDirty = false;
	}


	// Deactivates fields that don't fit into the mapped segment
	private void ApplyCapacity(long capacity)
	{
		// This starts from _compileIssues and then overwrites it, so it must follow CompileSignals
		// exactly once; a second call would add the out-of-range issues twice.
		var issues = new List<SignalIssue>(_compileIssues);
		foreach (var field in _inputs.Concat(_outputs))
		{
			// End is exclusive. A field spanning bytes 3956..3959 has End 3960, so it fits a
			// 3960-byte segment but not a 3959-byte one.
			field.Active = field.Address.End <= capacity;
			if (field.Active) continue;

			var msg = $"address '{field.Address.Normalized}' is beyond the mapped segment - " +
			          $"byte {field.Address.Position}..{field.Address.End - 1} exceeds capacity {capacity} " +
			          "(the app may expose less - re-run this service's .map scripts " +
			          "against the re-deployed app to restore the intended 3960 B)";
			_logger.LogWarning("{Worker}: Signal '{Signal}' is skipped - {Reason}.", WorkerName, field.Name, msg);
			issues.Add(new(field.Name, SignalIssueKind.AddressOutOfRange, msg)); //  → web signalIssues (address moved/shrank at re-map)
			_pendingWrites.TryRemove(field.Name, out _);
		}
		_compileIssues = issues;
		SetSignalIssues(issues.Concat(_runtimeIssues.Values).ToList());
		_issuesDirty = false;
	}

	// Web/BaseHal/UA values into input fields
	private void FlushWrites()
	{
		if (_pendingWrites.IsEmpty) return;
		if (!ShouldWriteToPlc)
		{
			// Values are discarded rather than kept while writes are gated, so stale values are
			// never flushed once writing is allowed.
			_pendingWrites.Clear(); // inputs → PLC is NOP only (Reads unaffected)
			if (!_writeGateWarned)
			{
				_writeGateWarned = true;
				_logger.LogWarning("{Worker}: interface is configured as read-only - no web/BaseHAL/UA writes will be sent to the PLC", WorkerName);
			}
			return;
		}
		foreach (var f in _inputs)
		{
			// The pending value is removed even for an inactive field, so it is dropped rather
			// than held for a later connect.
			if (!_pendingWrites.TryRemove(f.Name, out var v) || !f.Active) continue;
			if (!Y200Codec.TryCoerce(v, f.Address, out var coerced, out var error))
			{
				SetRuntimeIssue(new SignalIssue(f.Name, SignalIssueKind.ValueInvalid, // superseded by the next valid value
				    $"value for '{f.Address.Normalized}' not written, due to {error}"));
				continue;
			}
			ClearRuntimeIssue(f.Name, SignalIssueKind.ValueInvalid);
			// The last coerced value stays staged and is written again every cycle, until a new
			// valid value replaces it.
			f.Allowed = coerced; // rewritten every cycle while unchanged
			f.HasAllowed = true;
		}
	}

	private void WriteInputs(MemoryMappedViewAccessor accessor)
	{
		// Values are staged only while ShouldWriteToPlc held. This check also stops the writes
		// once the seat is lost.
		if (!HasWriteSeat) return;
		foreach (var f in _inputs)
			if (f.Active && f.HasAllowed)
				Y200Codec.Write(accessor, f.Address, f.Allowed!);
	} 
	private void ReadOutputs(MemoryMappedViewAccessor accessor)
	{
		_batch.Clear();
		foreach (var f in _outputs)
		{
			if (!f.Active) continue;
			var v = Y200Codec.Read(accessor, f.Address);
			if (f.IsJoint) v = Y200Layout.RadToDeg((float)v); // degrees at the boundary
			_batch[f.Name] = v;
		}
	}

	// Dedupe; published only between cycles on the worker task
	private void SetRuntimeIssue(SignalIssue issue)
	{
		// The control-character separator keeps signal "a" with kind "bc" distinct from signal
		// "ab" with kind "c".
		var key = issue.Signal + "\u0001" + issue.Kind;
		// An equal issue is ignored, so repeating the same bad value does not republish every
		// cycle.
		if (_runtimeIssues.TryGetValue(key, out var existing) && existing == issue) return;
		_runtimeIssues[key] = issue;
		_issuesDirty = true;
	}
	private void ClearRuntimeIssue(string signal, string kind)
	{
		// When no runtime issues exist, this returns early without building a key string.
		if (_runtimeIssues.Count == 0) return; // mapping steady state — no alloc
		if (_runtimeIssues.Remove(signal + "\u0001" + kind)) _issuesDirty = true;
	}
	private void PublishIssuesIfChanged()
	{
		if (!_issuesDirty) return;
		// The flag is cleared before publishing. Issues are only set on the worker task between
		// cycles.
		_issuesDirty = false;
		SetSignalIssues(_compileIssues.Concat(_runtimeIssues.Values).ToList());
	}
	
	// Builds the discoverable addresses from the configured signal list file
	public Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
	{
		return Task.Run<List<DiscoveredSignal>>(() =>
		{
			var result = new List<DiscoveredSignal>();
			
			var settings = _config.WinmodY200;
			if (settings == null || string.IsNullOrWhiteSpace(settings.SignalList)) return result;

			// Absolutize before File.Exists so a relative path doesn't depend on the service's cwd.
			var resolved = Path.GetFullPath(settings.SignalList.Trim());
			if (!File.Exists(resolved))
			{
				_logger.LogWarning("{Worker}: signalList file not found '{Path}'", WorkerName, resolved);
				return result;
			}

			var parsed = Y200SignalTable.ParseFile(resolved);
			// Cancellation is checked only once the file has been fully parsed.
			ct.ThrowIfCancellationRequested();

			// Only the first 20 errors are logged, but the summary still counts all skipped rows.
			foreach (var err in parsed.Errors.Take(20))
				_logger.LogWarning("{Worker}: signalList - {Error}", WorkerName, err);

			foreach (var s in parsed.Symbols)
				result.Add(ToDiscoveredSignal(s));

			_logger.LogInformation("{Worker}: discovery ok - from '{Path}': {Count} addresses " +
			         "({Skipped} skipped rows)", WorkerName, resolved, result.Count, parsed.Errors.Count);
			return result;
		}, ct);
	}

	// Maps a signal-table row to a discovered signal.
	internal static DiscoveredSignal ToDiscoveredSignal(Y200SignalTable.Symbol symbol) => new()
	{
		Name = symbol.Name,
		DisplayName = symbol.Name + "  [" + symbol.PlcAddress + "]", // at-a-glance name-vs-address review
		DataType = symbol.Kind,
		Direction = symbol.IsInput ? SignalDirection.Write : SignalDirection.Read,
		BrowsePath = symbol.PlcAddress, // kind is in DataType (no second decode on the page)
		SymbolKey = symbol.Name,
		ProtocolAddress = ""            // empty: the signal name is used as address
	};
}
