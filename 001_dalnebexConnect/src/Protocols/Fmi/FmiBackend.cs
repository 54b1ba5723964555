/*
 * Runs queued delegates one at a time on a single dedicated background thread and returns each
 * result, or its exception, as a task. Disposing stops new work and lets queued items finish.
 */
using System.Collections.Concurrent;

namespace dalnebex.Connect.Protocols.Fmi;

public sealed class FmiException : Exception
{
    public FmiException(string message) : base(message) { }
}

/// <summary>Dedicated thread for the FMI wrapper.</summary>
internal sealed class FmiThread : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = [];
    public FmiThread(string name)
    {
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }
    public Task RunAsync(Action work) => RunAsync<object?>(() => { work(); return null; });
    public Task<T> RunAsync<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code off the worker thread, so it cannot
        // stall the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Add throws InvalidOperationException after CompleteAdding, so work submitted after
            // Dispose gets a faulted task.
            _queue.Add(() =>
            {
                try { tcs.SetResult(work()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
        }
        catch (InvalidOperationException) { tcs.SetException(new ObjectDisposedException("dalnebex.Connect.Protocols.Fmi.FmiThread")); }
        return tcs.Task;
    }
    private void Run()
    {
        foreach (var item in _queue.GetConsumingEnumerable()) item();
    }
    public void Dispose()
    {
        _queue.CompleteAdding();
        // A queued item that disposes the queue skips the join, which would otherwise wait on its
        // own thread.
        if (ReferenceEquals(Thread.CurrentThread, _thread)) return;
        // The queue is disposed only after the loop has ended within ten seconds.
        if (_thread.Join(TimeSpan.FromSeconds(10))) _queue.Dispose();
    }
}
