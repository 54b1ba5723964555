/*
 * Discovers the signals a PLC CPU exposes over one leased PVI session and turns each scalar leaf
 * into a DiscoveredSignal. RunAsync connects the CPU and uploads the task list and the global
 * variables. It then connects each task and uploads its variables, collecting (scope, name)
 * targets with globals first. Each target is probed with a temporary read object to learn its
 * type, and Expand recursively flattens arrays and structures into canonical, de-duplicated
 * addresses. The signal list, address set and counters are shared by RunAsync and Expand, and the
 * leaf cap set on construction can stop the walk at any level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Enumerates what a B&amp;R CPU exposes — its tasks and the variables of each task, plus the
/// global variables — on ONE leased session, and maps every leaf to a
/// <see cref="DiscoveredSignal"/>.
///
/// <para>Shape: walk → flatten → dedupe → cap.</para>
/// <para>A variable whose type cannot be resolved is skipped and counted as unsupported.</para>
/// </summary>
internal sealed partial class PviBrowser
{
    /// <summary>
    /// Cap on elements expanded per array. Arrays truncated at the cap are counted and warned.
    /// </summary>
    public const int MaxArrayElements = 1000;

    /// <summary>
    /// Structure nesting depth cap — the walk stops descending rather than erroring.
    /// </summary>
    public const int MaxDepth = 16;

    private const int ProbeRefreshMs = 1000;

    private readonly PviSessionLease _lease;
    private readonly PviCpuConnection _connection;
    private readonly int _maxLeaves;
    private readonly TimeSpan _stepTimeout;
    private readonly ILogger _logger;
    private readonly string _workerName;

    /// <summary>
    /// Results and counters shared by RunAsync and Expand; RunAsync does not reset them, so each
    /// run adds to whatever the instance already holds.
    /// </summary>
    private readonly List<DiscoveredSignal> _signals = new();
    /// <summary>
    /// Case-insensitive, so addresses that differ only in letter case collapse into the first one
    /// emitted.
    /// </summary>
    private readonly HashSet<string> _addresses = new(StringComparer.OrdinalIgnoreCase);
    private bool _truncated;
    private int _truncatedArrays;
    private int _unsupported;
    private int _skipped;

    public PviBrowser(PviSessionLease lease, PviCpuConnection connection, int maxLeaves,
                      TimeSpan stepTimeout, ILogger logger, string workerName)
    {
        _lease = lease;
        _connection = connection;
        // A zero or negative cap becomes 1, so the cap checks always compare against a positive
        // limit.
        _maxLeaves = Math.Max(1, maxLeaves);
        _stepTimeout = stepTimeout;
        _logger = logger;
        _workerName = workerName;
    }

    /// <summary>
    /// Returns the accumulated signals together with a summary of counts, truncation reasons and
    /// elapsed milliseconds; connection loss surfaces as PviDiscoveryException.
    /// </summary>
    public async Task<(List<DiscoveredSignal> Signals, PviBrowseSummary Summary)> RunAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        // ── Connect the CPU on the leased session.
        var cpu = await _lease.ConnectCpuAsync(_connection, ct).ConfigureAwait(false);

        // A CPU error event also counts when it carries no handle id, and this wait passes
        // abortOnCpuError false while the task, variable and upload waits pass true.
        var connected = await WaitAsync(evt => evt switch
        {
            PviConnectedEvent e when e.Kind == PviObjectKind.Cpu && e.HandleId == cpu.Id => new Outcome(e.ErrorCode, e.ErrorText),
            PviErrorEvent e when e.Kind == PviObjectKind.Cpu && e.ErrorCode != 0 && (e.HandleId == cpu.Id || e.HandleId is null) => new Outcome(e.ErrorCode, e.ErrorText),
            _ => null
        }, "the CPU connection", ct, abortOnCpuError: false).ConfigureAwait(false);
        // Any non-zero code here is fatal, unlike the task and variable steps below, which skip
        // unless the error is classified as connection lost.
        if (connected.ErrorCode != 0)
            throw new PviDiscoveryException(Describe($"Connecting to PLC CPU '{_connection.Host}'", connected.ErrorCode, connected.ErrorText), connected.ErrorCode);

        // ── Tasks, then each task's variables
        var tasks = await UploadAsync(cpu, PviUploadKind.Tasks, PviScope.Global, ct).ConfigureAwait(continueOnCapturedContext: false);
        // Globals go into targets before any task variables, so they are probed first and consume
        // the leaf cap first.
        var globals = await UploadAsync(cpu, PviUploadKind.Variables, PviScope.Global, ct).ConfigureAwait(continueOnCapturedContext: false);

        var targets = new List<(PviScope Scope, string Name)>();
        foreach (var item in globals)
        {
            // A global named "Mod\Var" becomes module scope (Mod, no task), a plain "Var" uses
            // PviScope.Global, and a name with a second backslash is skipped.
            if (!TrySplitModule(item.Name, out var module, out var name))
            {
                _skipped++;
                continue;
            }
            targets.Add((module is null ? PviScope.Global : new PviScope(module, null), name));
        }

        var taskCount = 0;
        // Ordinal name order makes the task walk, and therefore which signals survive the cap, the
        // same on every run.
        foreach (var t in tasks.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            if (!TrySplitModule(t.Name, out var module, out var name))
            {
                _skipped++;
                continue;
            }
            var scope = new PviScope(module, name);

            // Each task must report connected before its variable list is uploaded; a task that
            // fails to connect contributes no targets.
            var opened = await _lease.InvokeAsync(api => api.ConnectTask(cpu, scope), ct).ConfigureAwait(false);
            var taskOutcome = await WaitAsync(evt => evt switch
            {
                PviConnectedEvent e when e.Kind == PviObjectKind.Task && e.HandleId == opened.Id => new Outcome(e.ErrorCode, e.ErrorText),
                PviErrorEvent e when e.Kind == PviObjectKind.Task && e.ErrorCode != 0 && e.HandleId == opened.Id => new Outcome(e.ErrorCode, e.ErrorText),
                _ => null,
            }, $"Task '{scope.TaskAddress}'", ct, abortOnCpuError: true).ConfigureAwait(false);
            if (taskOutcome.ErrorCode != 0)
            {
                // Fatal errors raise; anything else skips this task and continues.
                ThrowIfFatal(taskOutcome.ErrorCode, taskOutcome.ErrorText);
                _skipped++;
                _logger.LogWarning("pvi worker {Worker}: cannot browse task '{Task}': {Reason}",
                    _workerName, scope.TaskAddress, Describe("Browsing", taskOutcome.ErrorCode, taskOutcome.ErrorText));
                continue;
            }
            taskCount++;

            // UploadAsync returns an empty list on a non-fatal upload error, so this loop simply
            // adds nothing for that task.
            var taskVars = await UploadAsync(cpu, PviUploadKind.Variables, scope, ct).ConfigureAwait(continueOnCapturedContext: false);
            foreach (var v in taskVars)
            {
                // Task variables are already scoped by the task, so a blank name or one still
                // containing a module separator cannot be addressed and is skipped.
                if (string.IsNullOrWhiteSpace(v.Name) || v.Name.Contains("\\", StringComparison.Ordinal))
                {
                    _skipped++;
                    continue;
                }
                targets.Add((scope, v.Name.Trim()));
            }
        }

        // ── Type-resolve every target with a VAR_READ object
        var variables = 0;
        foreach (var (scope, name) in targets)
        {
            // Checked before creating the read object, so no probe is issued once the cap is
            // reached.
            if (_signals.Count >= _maxLeaves)
            {
                _truncated = true;
                break;
            }

            // Cycle 1000 ms: read-only and rare, so a slow probe keeps the load on the CPU low.
            var variable = await _lease.InvokeAsync(api => api.CreateReadVariable(cpu, scope, name, 1000, false), ct).ConfigureAwait(false);
            // Only the connected event carries TypeInfo; the error branch leaves Outcome.Type
            // null.
            var probed = await WaitAsync(evt => evt switch
            {
                PviConnectedEvent e when e.Kind == PviObjectKind.Variable && e.HandleId == variable.Id => new Outcome(e.ErrorCode, e.ErrorText, e.TypeInfo),
                PviErrorEvent e when e.Kind == PviObjectKind.Variable && e.ErrorCode != 0 && e.HandleId == variable.Id => new Outcome(e.ErrorCode, e.ErrorText),
                _ => null,
            }, $"Read variable '{variable.Address}'", ct, abortOnCpuError: true).ConfigureAwait(false);
            // The read handle has served its purpose whatever the type knowledge was: disconnect
            // and remove it so discovery does not leak a variable object per probe.
            await _lease.InvokeAsync(api =>
            {
                api.DisconnectVariable(variable);
                api.RemoveVariable(variable);
            }, ct).ConfigureAwait(false);

            // The handle has already been removed above, so a failed probe leaves no read object
            // behind.
            if (probed.ErrorCode != 0)
            {
                ThrowIfFatal(probed.ErrorCode, probed.ErrorText);
                _skipped++;
                _logger.LogDebug("pvi worker {Worker}: cannot browse variable '{Address}' ({Reason}).",
                    _workerName, variable.Address, Describe("Browsing", probed.ErrorCode, probed.ErrorText));
                continue;
            }
            // A successful connect without type information is counted as unsupported rather than
            // skipped.
            if (probed.Type is null)
            {
                // No type information — counted as unsupported.
                _unsupported++;
                continue;
            }

            variables++;
            // Expand returns false only when the leaf cap is hit, which ends probing of every
            // remaining target.
            if (!Expand(scope.ToString() + name, probed.Type, depth: 0))
                break;
        }

        // Example: with a cap of 500 and 3 arrays cut, the reason is the leaf-cap sentence, a
        // space, then the sentence about 3 arrays cut at 1000 elements.
        var reason = _truncated
            ? $"Stopped at {_signals.Count} signals — the per-PLC cap of {_maxLeaves}. Remaining channel variables were not read."
            : null;
        if (_truncatedArrays > 0)
        {
            reason = (reason is null ? "" : reason + " ")
                + $"{_truncatedArrays} array(s) were cut at {MaxArrayElements} elements — the browser reads arrays element by element.";
        }

        var summary = new PviBrowseSummary(_signals.Count, variables, taskCount, _truncated, _truncatedArrays, _unsupported, _skipped, sw.ElapsedMilliseconds, reason);

        // Only the leaf cap earns a warning here; each array cut was logged at debug level inside
        // Expand.
        if (_truncated)
            _logger.LogWarning("pvi worker {Worker}: {Reason}", _workerName, reason);
        _logger.LogInformation("pvi worker {Worker}: browsed {Cpu} — {Count} signals from {Variables} variables in {Tasks} tasks (unsupported={Unsupported}, skipped={Skipped}) in {Elapsed} ms.",
            _workerName, _lease.CpuName, _signals.Count, variables, taskCount, _unsupported, _skipped, sw.ElapsedMilliseconds);

        return (_signals, summary);
    }

    // ── Expansion ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Emits <paramref name="type"/> as one signal or one per leaf. Returns false when the leaf
    /// cap is reached and enumeration should stop.
    /// </summary>
    private bool Expand(string address, PviTypeInfo type, int depth)
    {
        // Checked on every recursion step, so the cap can stop the walk partway through an array
        // or structure.
        if (_signals.Count >= _maxLeaves)
        {
            _truncated = true;
            return false;
        }
        // Depth counts one level per array element and per structure member; with MaxDepth 16,
        // depths 0 to 16 expand and depth 17 is counted unsupported.
        if (depth > MaxDepth)
        {
            _unsupported++;
            return true;
        }

        // Arrays expand element by element: `[i]`, an odometer over the rank, recurses on the
        // element type with `IndexSuffix` taking the place of a structure's `.Member`.
        if (type.IsArray)
        {
            // Without explicit dimensions, a one-dimensional range is built from the length:
            // ArrayLength 3 gives (0, 2), and ArrayLength 0 gives (0, -1), which the next check
            // rejects as unsupported.
            var dims = type.ArrayDimensions.Count > 0
                ? type.ArrayDimensions
                : new[] { (0, type.ArrayLength - 1) };
            if (dims.Any(d => d.Upper < d.Lower))
            {
                _unsupported++;
                return true;
            }
            // The copy keeps the element's data type and members but clears the array shape, so it
            // describes one element.
            var element = type with { ArrayLength = 0, ArrayDimensions = Array.Empty<(int Lo, int Hi)>() };
            // The odometer starts at each axis's lower bound, so non-zero-based arrays are
            // addressed by their real indices.
            var index = dims.Select(d => d.Lower).ToArray();
            for (var expanded = 0; ; expanded++)
            {
                // The cap counts elements across all axes together: a 50 by 50 array stops after
                // 1000 elements and is counted once in _truncatedArrays.
                if (expanded >= MaxArrayElements)
                {
                    _truncatedArrays++;
                    _logger.LogDebug("pvi worker {Worker}: array '{Address}' cut at {Cap} elements.", _workerName, address, MaxArrayElements);
                    break;
                }
                if (!Expand(address + IndexSuffix(index), element, depth + 1))
                    return false;

                // Odometer advance, last axis fastest.
                var axis = index.Length - 1;
                // Example for dims (0,1),(0,2): indices go [0,0], [0,1], [0,2], then the last axis
                // wraps and the first advances to [1,0], and after [1,2] every axis wraps, axis
                // reaches -1 and the loop ends.
                while (axis >= 0 && index[axis] == dims[axis].Upper)
                {
                    index[axis] = dims[axis].Lower;
                    axis--;
                }
                if (axis < 0) break;
                index[axis]++;
            }
            return true;
        }

        if (type.Type == PviDataType.Structure)
        {
            // A structure without member information yields no leaves and is counted as
            // unsupported.
            if (type.Members.Count == 0)
            {
                _unsupported++;
                return true;
            }
            foreach (var member in type.Members)
            {
                // Members join with "." and array elements with an index suffix, so a path reads
                // like Struct.Arr[2].Field before canonicalization.
                if (!Expand(address + "." + member.Name, member.TypeInfo, depth + 1))
                    return false;
            }
            return true;
        }

        // Scalar leaf: a data type with no signal kind (KindOf returns null) is counted
        // unsupported and emits nothing.
        var kind = KindOf(type.Type);
        if (kind is null)
        {
            _unsupported++;
            return true;
        }

        // Canonicalize through PviAddress.
        if (!PviAddress.TryParse(address, out var parsed, out _) || parsed is null)
        {
            _skipped++;
            return true;
        }
        var normalized = parsed.Normalized;

        // Skip addresses already emitted.
        if (!_addresses.Add(normalized))
            return true;

        // The canonical form is used both for de-duplication and as every address field of the
        // signal.
        _signals.Add(ToDiscoveredSignal(normalized, kind));
        return true;
    }

    /// <summary>
    /// Maps a leaf <see cref="DiscoveredSignal"/> for a canonical PLC address.
    /// </summary>
    internal static DiscoveredSignal ToDiscoveredSignal(string normalizedAddress, string kind) => new()
    {
        Name = normalizedAddress,
        DisplayName = normalizedAddress,
        DataType = kind,
        Direction = "ReadWrite",
        BrowsePath = normalizedAddress,
        SymbolKey = normalizedAddress,
        ProtocolAddress = normalizedAddress,
    };

    // ── Helpers ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Signal kind of a <see cref="PviDataType"/>, or null when it has no supported kind.
    /// </summary>
    internal static string? KindOf(PviDataType type) => type switch
    {
        PviDataType.Boolean => "Bool",
        PviDataType.Int16 or PviDataType.SByte or PviDataType.Int32 or PviDataType.Int64 or PviDataType.TimeSpan
            or PviDataType.Byte or PviDataType.UInt16 or PviDataType.UInt32 or PviDataType.UInt64
            or PviDataType.WORD or PviDataType.DWORD or PviDataType.LWORD or PviDataType.UInt8 => "Int",

        PviDataType.Single or PviDataType.Double => "Real",

        PviDataType.String or PviDataType.WString => "String",
        PviDataType.DateTime or PviDataType.TimeOfDay or PviDataType.Date
            or PviDataType.TOD or PviDataType.DT => "String",
        _ => null
    };

    /// <summary>
    /// Formats a multi-dimensional index as one bracket group with comma-separated
    /// invariant-culture numbers, e.g. [2, 0] becomes "[2,0]".
    /// </summary>
    private static string IndexSuffix(int[] index)
    {
        var sb = new StringBuilder("[");
        for (var i = 0; i < index.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(index[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Splits a variable name into (module, name); a name without a module separator is a
    /// global variable → (null, name).
    /// False when the text is empty or not a single-level module-scope name.
    /// </summary>
    internal static bool TrySplitModule(string? text, out string? module, out string name)
    {
        module = null;
        name = "";
        // Outputs are set first so callers always see null module and empty name on failure.
        if (string.IsNullOrWhiteSpace(text)) return false;

        var s = text.Trim();
        var slash = s.IndexOf("\\", StringComparison.Ordinal);
        if (slash < 0)
        {
            name = s; // global variable
            return true;
        }
        // Example: "Mod\Var" yields ("Mod", "Var"), "\Var" yields (null, "Var") because an empty
        // module becomes null, and "A\B\C" fails because the remaining name still contains a
        // backslash.
        module = s[..slash];
        name = s[(slash + 1)..];
        if (module!.Length == 0) module = null;
        return name.Length > 0 && !name.Contains("\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Starts an upload through the lease, then waits for the matching uploaded event (same CPU
    /// handle, upload kind and scope) and returns its items.
    /// </summary>
    private async Task<IReadOnlyList<PviUploadedItem>> UploadAsync(PviCpuHandle cpu, PviUploadKind kind, PviScope scope, CancellationToken ct)
    {
        await _lease.InvokeAsync(api =>
        {
            if (kind == PviUploadKind.Tasks) api.UploadTasks(cpu);
            else api.UploadVariables(cpu, scope);
        }, ct).ConfigureAwait(false);

        // This label names the list in the wait and in the warning log.
        var what = kind == PviUploadKind.Tasks ? "Task list" : scope.Task is null ? "Global variable list" : $"Variable list of '{scope.TaskAddress}'";
        var uploaded = await WaitAsync(evt => evt is PviUploadedEvent e && e.CpuHandleId == cpu.Id && e.Kind == kind && Equals(e.Scope, scope) ? e : null, what, ct, abortOnCpuError: true).ConfigureAwait(false);
        // Non-fatal upload errors count one skip and return an empty list, so the caller continues
        // with the other scopes.
        if (uploaded.ErrorCode != 0)
        {
            // Fatal family raises; object-scope faults skip this scope and continue.
            ThrowIfFatal(uploaded.ErrorCode, uploaded.ErrorText);
            _skipped++;
            _logger.LogWarning("pvi worker {Worker}: {What} not uploaded: {Reason}", _workerName, what, Describe("Browsing", uploaded.ErrorCode, uploaded.ErrorText));
            return Array.Empty<PviUploadedItem>();
        }
        return uploaded.Items;
    }

    /// <summary>
    /// Only errors classified as ConnectionLost throw; every other category returns, and the caller
    /// counts a skip and continues.
    /// </summary>
    private void ThrowIfFatal(int code, string? text)
    {
        switch (PviErrors.Classify(code))
        {
            case PviErrorCategory.ConnectionLost:
                throw new PviDiscoveryException(Describe($"The PLC CPU '{_connection.Host}' dropped the session during discovery", code, text), code);
        }
    }

    private static string Describe(string what, int code, string? text)
    {
        // Example: Describe("Browsing", 12, " x ") gives "Browsing failed (12: x)."; blank text
        // drops the colon part.
        var detail = string.IsNullOrWhiteSpace(text) ? "" : ": " + text!.Trim();
        return $"{what} failed ({code.ToString(CultureInfo.InvariantCulture)}{detail}).";
    }

    /// <summary>
    /// Result of a single wait: the error code and text of the matching event, plus type
    /// information when a variable connected.
    /// </summary>
    private sealed record Outcome(int ErrorCode, string? ErrorText, PviTypeInfo? Type = null);
}
