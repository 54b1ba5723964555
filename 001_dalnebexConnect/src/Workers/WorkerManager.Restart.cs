using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

public sealed partial class WorkerManager
{
    /// <summary>
    /// Restarts the named interfaces in place (stop, then start from the newest committed
    /// configuration) when <paramref name="restart"/> is set. Interfaces still draining — held
    /// quiesced, quarantined, or not stopping within the deadline — are not touched and are
    /// reported in <see cref="InterfaceRestartResult.Quiesced"/>.
    /// </summary>
    public async Task<InterfaceRestartResult> TryRestartInterfacesAsync(IEnumerable<string> interfaceIds, bool restart)
    {
        // Blank ids are dropped and duplicates collapsed, so each interface is handled at most
        // once per call.
        var ids = interfaceIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
        var restarted = new List<string>();
        var quiesced = new List<string>();
        // With no ids, empty lists are returned without taking the reload gate.
        if (ids.Count == 0) return new InterfaceRestartResult(restarted, quiesced);

        await _reloadGate.WaitAsync(_appStopping).ConfigureAwait(false);
        try
        {
            var current = NewestCommitted();
            var held = HeldQuiesced(current);
            var gatewayAllowed = _licenseService?.GatewayAllowed ?? true;
            foreach (var id in ids)
            {
                // Held or quarantined interfaces are reported as quiesced even when restart is
                // false.
                if (_quarantined.ContainsKey(id) || held.Contains(id))
                {
                    quiesced.Add(id);
                    continue;
                }
                // Other ids land in neither list when restart is off, shutdown is running, nothing
                // is applied yet, or the license blocks the gateway.
                if (!restart || _stopping || _applied is null || !gatewayAllowed) continue;
                if (!current.ById.TryGetValue(id, out var image)) continue;
                if (_active.TryGetValue(id, out var existing))
                {
                    var stop = await StopWorkerAsync(id, existing).ConfigureAwait(false);
                    // A stop that hit its deadline or shutdown leaves the old worker owning the
                    // interface, so it is reported as quiesced and no replacement starts.
                    if (stop != StopAttempt.Stopped)
                    {
                        quiesced.Add(id);
                        continue;
                    }
                }
                // Interfaces with no running worker are started too.
                StartWorker(image, current);
                restarted.Add(id);
            }
        }
        finally { ReleaseReloadGate(); }
        return new InterfaceRestartResult(restarted, quiesced);
    }
}

internal static class ReadOnlyListSnapshot
{
    /// <summary>
    /// Copies the list into an array without null entries, so a reader does not enumerate a
    /// list that another thread may be changing.
    /// </summary>
    public static T[] Snapshot<T>(this IReadOnlyList<T> items)
        where T : class
        => items.Where(x => x is not null).ToArray()!;
}
