using System;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Protocols.Pvi;

internal sealed partial class PviBrowser
{
    /// <summary>
    /// Reads the lease's events until <paramref name="match"/> picks one, for at most one step timeout.
    /// With <paramref name="abortOnCpuError"/> a CPU error or disconnect of the session ends the wait with a
    /// <see cref="PviDiscoveryException"/>; events that match nothing are skipped.
    /// </summary>
    private async Task<T> WaitAsync<T>(Func<PviEvent, T?> match, string what, CancellationToken ct, bool abortOnCpuError)
        where T : class
    {
        // The linked source bounds each wait to one step timeout and still honours the caller's
        // token. It is created per call, so several waits in a row are each bounded separately,
        // not as a whole.
        using var step = CancellationTokenSource.CreateLinkedTokenSource(ct);
        step.CancelAfter(_stepTimeout);
        try
        {
            while (true)
            {
                var evt = await _lease.Events.ReadAsync(step.Token).ConfigureAwait(false);
                var picked = match(evt);
                if (picked is not null)
                    return picked;
                // Without abortOnCpuError, events that match nothing are dropped, CPU errors
                // included. The connect wait uses this mode because its own match already catches
                // CPU errors.
                if (!abortOnCpuError)
                    continue;
                switch (evt)
                {
                    // An error event with code 0 is not treated as a failure here.
                    case PviErrorEvent e when e.Kind == PviObjectKind.Cpu && e.ErrorCode != 0:
                        throw new PviDiscoveryException(Describe($"The PLC CPU '{_connection.Host}' reported an error while waiting for {what}", e.ErrorCode, e.ErrorText), e.ErrorCode);
                    case PviDisconnectedEvent e when e.Kind == PviObjectKind.Cpu:
                        throw new PviDiscoveryException(Describe($"The PLC CPU '{_connection.Host}' disconnected while waiting for {what}", e.ErrorCode, null), e.ErrorCode);
                    case PviServiceDisconnectedEvent e:
                        throw new PviDiscoveryException(Describe($"The PVI service disconnected while waiting for {what}", e.ErrorCode, e.ErrorText), e.ErrorCode);
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the step timer's cancellation becomes a timeout error. If the caller's token
            // was cancelled, the OperationCanceledException propagates unchanged.
            throw new PviDiscoveryException($"Timed out after {_stepTimeout.TotalSeconds:0.#} s waiting for {what}.");
        }
    }
}
