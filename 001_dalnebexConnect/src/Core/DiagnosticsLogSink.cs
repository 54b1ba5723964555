namespace dalnebex.Connect.Core;

/// <summary>
/// Queue-first hand-off between a worker and the log writer. Captures always land
/// here; the writer attaches once the data directory is known, and everything that
/// queued up before that is drained in order.
/// </summary>
public sealed class DiagnosticsLogSink
{
    private readonly object _lock = new();
    private readonly Queue<DiagLogEntry> _startup = new();
    private DiagnosticsLogWriter? _writer;

    public void Attach(DiagnosticsLogWriter writer)
    {
        lock (_lock)
        {
            _writer = writer;
            // Draining under the lock keeps order: a concurrent Write waits, so it cannot reach
            // the writer ahead of older queued entries.
            while (_startup.TryDequeue(out var entry))
                writer.Enqueue(entry);
        }
    }

    public void Write(DiagLogEntry entry)
    {
        lock (_lock)
        {
            if (_writer != null)
            {
                _writer.Enqueue(entry);
                return;
            }

            const int StartupQueueMax = 2000;
            // Bounded at 2000; the 2001st entry evicts the oldest.
            if (_startup.Count == StartupQueueMax)
                _startup.Dequeue();
            _startup.Enqueue(entry);
        }
    }
}
