using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// The single dedicated STA thread for all PVI API access (plan §18.4, Topology B).
///
/// Preserves the Topology A rules the SDK imposes, now for <b>many</b> clients:
/// <list type="number">
/// <item>One message pump per STA thread; every call batch runs to completion before the next, so
/// two clients' block/read/write batches can never interleave mid-batch (§18.4 rule 1).</item>
/// <item>Everything that touches PVI runs on that thread — clients call in via
/// <see cref="InvokeAsync{T}(Func{T}, CancellationToken)"/> (a reply marshals back; fire-and-forget is not used, §18.4 rule 3).</item>
/// <item>PVI events fire on the pump; sessions deliver them to the right client's own queue
/// <i>without awaiting a client</i> (§18.4 rule 2, §18.5 rule 4).</item>
/// <item>No async/await effect is used on the pump — STA identity must not change (§18.4 rule 5).</item>
/// <item>A failure in one client's work item is logged and skipped; it never kills the thread or
/// poisons the shared session for other clients (§18.9).</item>
/// </list>
/// </summary>
public sealed class PviThread
{
    /// <summary>Default per-call deadline (§18.7); interface/test use may be shorter.</summary>
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(5);

    // Idle wake: wake on queued work OR input; the timeout bounds shutdown latency.
    private const uint IdleWaitMs = 50;

    /// <summary>
    /// Set only on the pump thread inside Run, so Current is null on every other thread.
    /// </summary>
    [ThreadStatic]
    private static PviThread? _current;

    private readonly Thread _thread;
    private readonly ILogger? _logger;
    private readonly ConcurrentQueue<Action> _queue = new();
    /// <summary>
    /// Auto-reset coalesces Sets made while the pump is busy. Nothing is lost, because each
    /// iteration drains the whole queue.
    /// </summary>
    private readonly AutoResetEvent _wake = new(initialState: false);
    /// <summary>
    /// Asynchronous continuations keep StopAsync's await from resuming on the pump inside Run's
    /// finally.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _stopRequested;
    /// <summary>
    /// _stopping refuses new posts at once. _stopRequested is set only by the queued ack, so work
    /// queued earlier still runs.
    /// </summary>
    private volatile bool _stopping;
    private long _lastPumpTick;
    private long _dispatchFaults;

    private PviThread(string name, ILogger? logger)
    {
        _logger = logger;
        // Seeded at construction so SinceLastPump stays small before the first iteration.
        _lastPumpTick = Environment.TickCount64;
        _thread = new Thread(Run) { Name = name, IsBackground = true };
        // Apartment state must be set before Start.
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA); // elsewhere: a plain queue pump (no COM/user32)
    }

    /// <summary>Create and start the STA thread. The pump idles (window-message wait) until work arrives.</summary>
    public static PviThread Start(string name, ILogger? logger = null)
    {
        var host = new PviThread(name, logger);
        host._thread.Start();
        return host;
    }

    /// <summary>The thread the current code is executing on, or null if not on a pump thread.</summary>
    public static PviThread? Current => _current;

    public bool IsOnThread => Thread.CurrentThread == _thread;
    public int ManagedThreadId => _thread.ManagedThreadId;
    /// <summary>
    /// False once _exited completes, even while the thread is still finishing.
    /// </summary>
    public bool IsRunning => _thread.IsAlive && !_exited.Task.IsCompleted;

    /// <summary>Tick of the last completed pump iteration (liveness heartbeat, §18.9).</summary>
    public long LastPumpTick => Interlocked.Read(ref _lastPumpTick);

    /// <summary>How long since the pump last completed an iteration. Small on an idle pump (it
    /// heartbeats every 50 ms); grows while a <c>Connect</c>/enumerate/read is in flight.</summary>
    public TimeSpan SinceLastPump => TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - LastPumpTick));

    /// <summary>True when the pump has not completed an iteration within <paramref name="threshold"/> —
    /// the host liveness probe (§18.9). The pump is never cancelled; this is reported and re-checked.</summary>
    public bool IsBlocked(TimeSpan threshold) => IsRunning && SinceLastPump > threshold;

    /// <summary>Count of per-work-item faults absorbed by the pump (logged, never fatal — §18.9).</summary>
    public long DispatchFaults => Interlocked.Read(ref _dispatchFaults);

    /// <summary>
    /// Fire-and-forget post. Work runs on the thread as part of the FIFO queue. Post-stop calls
    /// are ignored (nothing else to do with them).
    /// </summary>
    public bool Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Refused posts return false; InvokeAsync turns that into ObjectDisposedException.
        if (_stopping) return false;
        _queue.Enqueue(action);
        _wake.Set();
        return true;
    }

    /// <summary>
    /// Marshal work onto the thread and await its result with the default deadline (§18.7).
    /// If already on the thread, runs it inline (no deadlock). Work submitted after stop faults.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> work, CancellationToken cancellationToken = default) =>
        InvokeAsync(work, DefaultDeadline, cancellationToken);

    /// <summary>Marshal a void work item onto the thread with the default deadline.</summary>
    public Task InvokeAsync(Action work, CancellationToken cancellationToken = default) =>
        InvokeAsync(work, DefaultDeadline, cancellationToken);

    public Task InvokeAsync(Action work, TimeSpan deadline, CancellationToken cancellationToken = default) =>
        InvokeAsync<object?>(() =>
        {
            work();
            return null;
        }, deadline, cancellationToken);

    /// <summary>
    /// Marshal work onto the pump and await its result with a deadline (§18.7). On expiry the
    /// caller receives a <see cref="PviTimeoutException"/> — its own bound; the blocked work item
    /// still completes on the pump (still-running XCommand work cannot be cancelled) and the
    /// watchdog + <see cref="IsBlocked(TimeSpan)"/> remain the remedial path (§18.9). Inline
    /// when already on the pump (deadline does not bound local work there).
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> work, TimeSpan deadline, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (IsOnThread)
        {
            // Inline on the pump, the deadline and token are ignored, and exceptions come back as
            // a faulted task instead of being thrown.
            try { return Task.FromResult(work()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Already cancelled: never queue the work.
        if (cancellationToken.IsCancellationRequested)
        {
            tcs.TrySetCanceled(cancellationToken);
            return tcs.Task;
        }

        var ctr = default(CancellationTokenRegistration);
        Timer? timer = null;
        // A default registration's Dispose does nothing, so disposing it later is harmless.
        if (cancellationToken.CanBeCanceled)
            ctr = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        if (deadline != Timeout.InfiniteTimeSpan)
        {
            // One-shot timer due at the deadline. Its TrySetException loses to any earlier result
            // or cancellation.
            timer = new Timer(_ =>
            {
                // Tells a stalled pump apart from a merely long queue by reusing the deadline as
                // the stall threshold.
                var blocked = IsBlocked(deadline);
                tcs.TrySetException(new PviTimeoutException(
                    $"PVI call did not complete within {deadline.TotalSeconds:0.#}s (§18.7)" +
                    (blocked ? " — pump is blocked (remedial path: host fault + watchdog respawn)." : ".")));
            }, null, deadline, Timeout.InfiniteTimeSpan);
        }

        // Runs on any completion, so a finished call leaves no timer or registration pending.
        tcs.Task.ContinueWith(_ =>
        {
            ctr.Dispose();
            timer?.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        var posted = Post(() =>
        {
            // A call already timed out or cancelled is skipped if it has not started; once
            // started, its late result is discarded by TrySetResult.
            if (tcs.Task.IsCompleted) return; // late completion vs deadline — ignore
            try { tcs.TrySetResult(work()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        if (!posted)
            tcs.TrySetException(new ObjectDisposedException(nameof(PviThread), "PVI pump thread is not running."));
        return tcs.Task;
    }

    /// <summary>
    /// Stop the thread and wait (bounded) for queued work to finish and the thread to exit.
    /// Must not be called from the pump thread itself.
    /// </summary>
    public async Task<bool> StopAsync(TimeSpan timeout)
    {
        // The wait below needs Run's finally, which cannot run while the pump is awaiting itself.
        if (IsOnThread)
            throw new InvalidOperationException("PviThread.StopAsync cannot be called from the pump thread.");
        if (!_thread.IsAlive)
            return true;

        // A repeated call only waits again; it does not queue a second ack.
        if (!_stopping)
        {
            // Queue an "ack stop" behind existing work so in-flight operations complete first (FIFO),
            // then set the flag and wake so the loop exits.
            _stopping = true;
            // Items ahead of the ack run. Items behind it are dropped in finally, because the
            // drain checks _stopRequested before each dequeue.
            _queue.Enqueue(() => _stopRequested = true);
            _wake.Set();
        }

        // On timeout the thread is left running; being a background thread, it does not hold
        // process exit.
        var winner = await Task.WhenAny(_exited.Task, Task.Delay(timeout)).ConfigureAwait(false);
        if (winner != _exited.Task)
        {
            _logger?.LogWarning("PVI pump thread '{Thread}' did not stop within {Seconds}s.", _thread.Name, timeout.TotalSeconds);
            return false;
        }
        // _exited is set inside finally, slightly before the thread ends; the short Join covers
        // that gap.
        _thread.Join(TimeSpan.FromSeconds(1));
        return true;
    }

    private void Run()
    {
        _current = this;
        var wakeHandle = new[] { _wake.SafeWaitHandle.DangerousGetHandle() };
        try
        {
            while (!_stopRequested)
            {
                // Idle: wait for queued work or input (sent window messages wake this immediately).
                if (!OperatingSystem.IsWindows()) _wake.WaitOne((int)IdleWaitMs);
                else MsgWaitForMultipleObjectsEx(1, wakeHandle, IdleWaitMs, QsAllInput, MwmoInputAvailable);

                // Window messages (XCommand completions may post these).
                while (OperatingSystem.IsWindows() && PeekMessageW(out var msg, IntPtr.Zero, 0, 0, PmRemove))
                {
                    // Window messages are drained fully before any queued work runs.
                    TranslateMessage(ref msg);
                    try
                    {
                        DispatchMessageW(ref msg);
                    }
                    catch (Exception ex)
                    {
                        // Only dispatch faults are counted; faults from queued work are logged but
                        // not counted.
                        Interlocked.Increment(ref _dispatchFaults);
                        _logger?.LogWarning(ex, "PVI pump: window message {Message} dispatch failed (absorbed).", msg.Message);
                    }
                }

                // Queued work, drained in FIFO order until empty or a stop is acknowledged.
                while (!_stopRequested && _queue.TryDequeue(out var work))
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "PVI pump: queued work item threw (absorbed).");
                    }
                }

                // The heartbeat updates only after a full iteration, so one long work item makes
                // IsBlocked report true.
                Interlocked.Exchange(ref _lastPumpTick, Environment.TickCount64);
            }
        }
        finally
        {
            // Set here too when the loop ends by exception, so later posts are refused. Dropped
            // items never run; their callers complete only by deadline or token.
            _stopping = true;
            while (_queue.TryDequeue(out _)) { } // drop stragglers
            _current = null;
            _exited.TrySetResult();
        }
    }

    // ---- Win32 message pump (user32) ----

    private const uint QsAllInput = 0x04FF;
    private const uint MwmoInputAvailable = 0x0004;
    private const uint PmRemove = 0x0001;

    /// <summary>
    /// Sequential layout matches the user32 MSG structure these imports fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool PeekMessageW(out Msg msg, nint hWnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref Msg msg);

    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjectsEx(uint count, nint[] handles, uint milliseconds, uint wakeMask, uint flags);
}

/// <summary>A calling thread's bound on a marshalled PVI call (§18.7) expired; the underlying
/// work may still complete later on the pump (still-running XCommand work cannot be cancelled).</summary>
public sealed class PviTimeoutException : TimeoutException
{
    public PviTimeoutException(string message) : base(message) { }
}
