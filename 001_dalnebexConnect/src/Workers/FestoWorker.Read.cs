/*
 * Reads the worker's output values once per call, either from the active subscription or by
 * polling the configured addresses. Each accepted item is converted to its signal's type, and all
 * of them are written to the store in one batch. Items carrying an error code are dropped, and a
 * signal's rejection is logged once until it reads successfully again.
 */
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Connect.Protocols.Festo.Rsc;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Workers;

public sealed partial class FestoWorker
{
    /// <summary>
    /// Names whose read rejection has already been warned about. A successful read removes the
    /// name, so a later rejection is logged again.
    /// </summary>
    private readonly HashSet<string> _readRejectLogged = new(StringComparer.Ordinal);

    /// <summary>Reads the outputs (from the active subscription, else by polling their addresses),
    /// converts each value to the signal's type and stores them in one batch.</summary>
    private async Task ReadOutputsAsync(CancellationToken ct)
    {
        if (_client == null || _outputs.Count == 0) return;
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        if (_subscriptionActive && _subscriptionId is { } id)
        {
            var items = await _client.ReadSubscriptionAsync(id, ct).ConfigureAwait(false);
            var order = _subscriptionReadOrder;
            // Items and names are matched by position, and the shorter of the two bounds the loop,
            // so surplus items are ignored.
            for (var i = 0; i < items.Length && i < order.Length; i++)
            {
                var name = order[i];
                if (name == null) continue;   // a read-back name that matches no subscribed signal
                Accept(values, name, name, items[i]);
            }
        }
        else
        {
            var items = await _client.ReadAsync(_pollAddresses, ct).ConfigureAwait(false);
            for (var i = 0; i < items.Length && i < _outputs.Count; i++)
                Accept(values, _outputs[i].Name, _outputs[i].Address, items[i]);
        }
        if (values.Count > 0) _store.SetMany(values);
    }

    private void Accept(Dictionary<string, object> values, string name, string address, RscReadItem item)
    {
        if (item.Error != 0)
        {
            if (_readRejectLogged.Add(name))
                _logger.LogWarning("{Worker}: read {Address} rejected: {Error}", WorkerName, address, (RscDataAccessError)item.Error);
            return;
        }
        _readRejectLogged.Remove(name);
        // Values for names without a known output type are dropped silently.
        if (_outputTypeByName.TryGetValue(name, out var type))
            values[name] = FestoTypeMap.ConvertIncoming(item.Value, type);
    }
}
