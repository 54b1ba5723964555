using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>
/// Reference-counts live PLCSim Advanced PLC instances so a single PLCSIM Advanced backend can serve multiple wrapper bindings.
/// When the count reaches zero, ShutdownIfIdle invokes the caller-supplied shutdown delegate exactly once.
/// Thread-safe. Idempotent against over-release.
/// </summary>
public static class SiemensApiSession
{
    private static readonly object Gate = new();
    private static Action? _shutdown;
    private static int _refCount;
    /// <summary>
    /// One-way flag: once set, only ResetForTest clears it, so AcquireOrThrow throws for the rest
    /// of the process.
    /// </summary>
    private static bool _shuttingDown;

    public static int RefCount
    {
        get { lock (Gate) return _refCount; }
    }

    public static bool HasShutdownHook
    {
        get { lock (Gate) return _shutdown != null; }
    }

    public static bool IsShuttingDown
    {
        get { lock (Gate) return _shuttingDown; }
    }

    /// <summary>
    /// Sets the shutdown delegate on first call. Increments refcount. Throws if shutting down.
    /// </summary>
    public static void AcquireOrThrow(Action shutdown)
    {
        lock (Gate)
        {
            if (_shuttingDown)
                throw new InvalidOperationException("SiemensApiSession is shutting down. Restart the wrapper process to reacquire.");
            // Only the first delegate is kept; delegates passed by later acquirers are ignored.
            _shutdown ??= shutdown;
            _refCount++;
        }
    }

    /// <summary>
    /// Decrements refcount, no-op if already at zero.
    /// </summary>
    public static void Release()
    {
        lock (Gate)
        {
            if (_refCount > 0) _refCount--;
        }
    }

    /// <summary>
    /// If refcount is zero and a shutdown delegate is set, invoke it exactly once, consume it, and return true.
    /// Otherwise log if applicable and return false. Safe to call from any code path.
    /// </summary>
    public static bool ShutdownIfIdle(ILogger? logger = null)
    {
        Action? shutdown;
        lock (Gate)
        {
            // With no delegate, or a shutdown already taken, this returns false without logging.
            if (_shuttingDown || _shutdown == null) return false;
            if (_refCount > 0)
            {
                logger?.LogWarning("SiemensApiSession shutdown deferred; {Refs} live API instance bindings still hold refs.", _refCount);
                return false;
            }
            // State is claimed under the lock so concurrent callers see shutting down and return
            // false. The delegate runs outside the lock so the property getters are not blocked
            // meanwhile.
            _shuttingDown = true;
            shutdown = _shutdown;
            _shutdown = null;
        }

        try
        {
            shutdown();
            logger?.LogInformation("SiemensApiSession: PLCSim Advanced backend shutdown completed.");
            return true;
        }
        catch (Exception ex)
        {
            // The delegate is already consumed and the flag stays set, so a failed shutdown is
            // never retried.
            logger?.LogWarning(ex, "SiemensApiSession: shutdown delegate threw; ignoring.");
            return false;
        }
    }

    /// <summary>
    /// Test-only: wipe state to baseline. Used by unit tests that share a process.
    /// </summary>
    internal static void ResetForTest()
    {
        lock (Gate)
        {
            _shutdown = null;
            _refCount = 0;
            _shuttingDown = false;
        }
    }
}
