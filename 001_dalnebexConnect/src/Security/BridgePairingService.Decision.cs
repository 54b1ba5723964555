using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Security;

public sealed partial class BridgePairingService
{
    /// <summary>
    /// The prompter's answer for the prompt <paramref name="token"/>. A stale answer (another
    /// prompt is open, or this one expired) is ignored. Deny and Timeout put the origin in
    /// cooldown; Allow and Deny are persisted, a Timeout only ends the prompt.
    /// </summary>
    private void OnDecision(long token, string origin, BridgePairingDecision decision)
    {
        lock (_gate)
        {
            // A token mismatch drops answers for an older prompt. Deciding drops a second answer
            // for the same prompt.
            if (_open is null || _open.Token != token || _open.Deciding)
            {
                return;
            }

            // Deny and Timeout both start the cooldown, and this runs before the Timeout branch
            // returns.
            if (decision != BridgePairingDecision.Allow)
            {
                AddCooldown(origin, _time.GetUtcNow());
            }

            if (decision == BridgePairingDecision.Timeout)
            {
                _logger.LogInformation("The pairing prompt for Bridge Origin {Origin} timed out.", origin);
                _open = null;
                return;
            }

            // The open slot stays taken (and is no longer expired as stale) until the
            // decision is written; ApplyDecisionAsync frees it.
            _open = _open with { Deciding = true };
            // Started under _gate. The lock is re-entrant, so if ApplyDecisionAsync finishes
            // synchronously, its finally can still take _gate on this thread.
            _lastDecision = ApplyDecisionAsync(token, origin, decision);
        }
    }
}
