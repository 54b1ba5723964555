namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Register-once-per-engine arming for the Siemens global events (<c>RegisterOnRunTimeManagerLostEvent</c>).
/// These registrations are ENGINE-global, not per instance. The Armed flag is set right after the register
/// call returns; a bridge that observes it afterwards knows the native subscription exists.
/// </summary>
internal sealed class OnceArmed
{
    private bool _armed;
    private readonly object _gate = new();
    public bool IsArmed { get { lock (_gate) return _armed; } }

    /// <summary>Run <paramref name="register"/> once, under the lock. If it throws, the exception propagates
    /// to the caller and the flag stays unset.</summary>
    public bool TryArm(Action register)
    {
        // Unlocked fast path once armed; IsArmed still takes the lock, so the read is never torn.
        if (IsArmed) return false;
        lock (_gate)
        {
            // Re-check under the lock, because another caller may have armed between the check
            // above and here.
            if (_armed) return false;
            register();
            // Set only after register returns, so a throwing register leaves it unset and a later
            // TryArm runs it again.
            _armed = true;
            return true;
        }
    }
}

internal static class PlcSimAdvManagerEventArming
{
    /// <summary>RegisterOnRunTimeManagerLostEvent — shared by every engine mapping.</summary>
    internal static readonly OnceArmed ManagerLost = new();
}
