using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Api;

/// <summary>
/// Limits concurrent Ask AI runs. The request-unique run token is the key.
/// An unsealed run reserves one of <see cref="MaxConcurrentRuns"/> slots and is
/// freed by <see cref="Release"/>; a sealed run is no longer removed by it.
/// </summary>
internal sealed class AiRunGate
{
    internal const int MaxConcurrentRuns = 4;

    private readonly object _gate = new();
    /// <summary>
    /// The value is the sealed flag. False means Release can still free the slot.
    /// </summary>
    private readonly Dictionary<string, bool> _runs = new(StringComparer.Ordinal);

    internal bool TryAcquire(string key) => TryAcquire(key, out _);

    internal bool TryAcquire(string key, out string? reason)
    {
        lock (_gate)
        {
            // The duplicate check comes first, so a repeated key reports a duplicate even when the
            // gate is full.
            if (_runs.ContainsKey(key)) { reason = "ai_run_duplicate"; return false; }
            // Sealed runs still count here, because Release never removes them.
            if (_runs.Count >= MaxConcurrentRuns) { reason = "ai_run_capacity"; return false; }
            _runs.Add(key, false);
            reason = null;
            return true;
        }
    }

    internal void Release(string key)
    {
        lock (_gate)
        {
            // Only unsealed reservations are released here.
            if (_runs.TryGetValue(key, out var sealed_) && !sealed_)
                _runs.Remove(key);
        }
    }

    // Marks a run as sealed so that Release no longer removes it.
    internal void Seal(string key)
    {
        lock (_gate)
        {
            // An unknown key is ignored, so Seal never reserves a slot.
            if (_runs.ContainsKey(key))
                _runs[key] = true;
        }
    }
}
