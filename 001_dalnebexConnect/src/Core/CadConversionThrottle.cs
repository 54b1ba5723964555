using System;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Core;

/// <summary>
/// Caps how many CAD conversions run at once, so several overlapping
/// <c>get_object_geometry</c> requests cannot each hold all the STEP text, every
/// tessellated part and the serialized payload in memory at the same time.
/// </summary>
public sealed class CadConversionThrottle : IDisposable
{
    private readonly SemaphoreSlim _semaphore;

    /// <summary>How many conversions may proceed concurrently.</summary>
    public int MaxConcurrent { get; }

    public CadConversionThrottle(StepImportOptions options)
    {
        MaxConcurrent = options.MaxConcurrentConversions;
        // Initial and maximum are both MaxConcurrent, so a release past the cap throws rather than
        // raising it. A setting of zero or less throws here, since SemaphoreSlim needs a positive
        // maximum.
        _semaphore = new SemaphoreSlim(MaxConcurrent, MaxConcurrent);
    }

    /// <summary>
    /// Waits for a free conversion slot, so at most
    /// <see cref="MaxConcurrent"/> run at once. Dispose the returned handle to release the
    /// slot — it releases exactly once even if disposed again.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, this throws before a slot is taken, so the caller
        // has nothing to release.
        await _semaphore.WaitAsync(cancellationToken);
        return new Slot(_semaphore);
    }

    public void Dispose() => _semaphore.Dispose();

    // Guards against an accidental double release, which would grow the
    // semaphore count above MaxConcurrent and defeat the cap silently.
    private sealed class Slot : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private int _released;

        public Slot(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // The atomic swap means two threads disposing the same handle still release only once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            try
            {
                _semaphore.Release();
            }
            catch (ObjectDisposedException)
            {
                // Throttle disposed before this request finished. Nothing to release into.
            }
        }
    }
}
