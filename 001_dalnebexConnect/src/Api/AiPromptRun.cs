/*
 * Sends user messages to a CLI child process as newline-delimited JSON on its stdin, and tracks
 * delivery by matching the replayed "user" lines that come back on its stdout. AiPromptRun queues
 * accepted messages, and a background loop writes them through IAiPromptRunInput.
 * AiPromptNdjsonPump copies stdout line by line, and a streaming sniffer picks out replay echoes
 * (turned into prompt_echo lines) and "result" lines, which let a run end once every accepted
 * message is confirmed. An abort, a failed write or the process exiting freezes the run:
 * still-pending messages become NotDelivered and the writer stops. AiPromptRunRegistry keeps runs
 * findable by id until they are pruned after completion.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Api;

internal interface IAiPromptRunInput
{
    ValueTask WriteLineAsync(ReadOnlyMemory<byte> line, CancellationToken ct);
    void Close();
}

/// <summary>
/// Running accepts new messages and Ending does not. Freeze never moves a run out of Closed.
/// </summary>
internal enum AiPromptRunState { Running, Ending, Closed }
/// <summary>
/// Known means the id was already seen and carries its current status. RunEnding means the run no
/// longer takes messages, and the message is not recorded.
/// </summary>
internal enum AiPromptAcceptOutcome { Accepted, Known, RunEnding }

internal readonly record struct AiPromptAcceptResult(AiPromptAcceptOutcome Outcome, AiPromptMessageStatus Status);

internal sealed class ProcessRunInput : IAiPromptRunInput
{
    private readonly Process _process;
    public ProcessRunInput(Process process) => _process = process;

    public async ValueTask WriteLineAsync(ReadOnlyMemory<byte> line, CancellationToken ct)
    {
        // Writes go straight to the base stream, bypassing the writer's text encoding, and each
        // line is flushed so the CLI receives it right away.
        var stream = _process.StandardInput.BaseStream;
        await stream.WriteAsync(line, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public void Close()
    {
        // Closing stdin tolerates a pipe that is already closed or a process that is already gone.
        try { _process.StandardInput.Close(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }
}

internal sealed class AiPromptRun
{
    /// <summary>
    /// Guards every mutable field below. The signal release and the token cancel are always done
    /// after the lock is released.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, AiPromptMessageStatus> _messages = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids in acceptance order. The first entry is the initial prompt, which NotDeliveredFollowUps
    /// skips.
    /// </summary>
    private readonly List<string> _order = [];
    private readonly Queue<(string Id, byte[] Line)> _queue = [];
    /// <summary>
    /// Ids already written but not yet echoed. Each echo is credited to the oldest of these, in
    /// write order.
    /// </summary>
    private readonly Queue<string> _awaitingEcho = [];
    /// <summary>
    /// A counting semaphore, released on each enqueue, on result and on freeze. A release that
    /// happens before the writer waits is kept, so no wake-up is lost.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly IAiPromptRunInput _input;

    /// <summary>
    /// Once set, the write loop exits as soon as its queue is empty.
    /// </summary>
    private bool _closeRequested;
    /// <summary>
    /// After a freeze, echoes no longer change any status.
    /// </summary>
    private bool _frozen;
    private AiPromptRunState _state = AiPromptRunState.Running;
    private int _accepted;
    private int _confirmed;

    /// <summary>
    /// The first message is recorded and queued before the writer starts, so the writer's first
    /// pass writes it without needing a signal.
    /// </summary>
    internal AiPromptRun(string ownerTabId, string conversationId, string firstMessageId, string firstText, IAiPromptRunInput input)
    {
        RunId = Guid.NewGuid().ToString("D");
        OwnerTabId = ownerTabId;
        ConversationId = conversationId;
        FirstMessageId = firstMessageId;
        _input = input;
        _messages[firstMessageId] = AiPromptMessageStatus.Accepted;
        _order.Add(firstMessageId);
        _accepted = 1;
        _queue.Enqueue((firstMessageId, EncodeUserMessage(firstText)));
        WriterCompletion = Task.Run(WriteLoopAsync);
    }

    internal string RunId { get; }
    internal string OwnerTabId { get; }
    internal string ConversationId { get; }
    internal string FirstMessageId { get; }
    internal Task WriterCompletion { get; }
    internal DateTimeOffset? CompletedAt { get; set; }

    internal AiPromptRunState State { get { lock (_lock) return _state; } }
    internal int AcceptedCount { get { lock (_lock) return _accepted; } }
    internal int ConfirmedCount { get { lock (_lock) return _confirmed; } }

    internal static byte[] EncodeUserMessage(string text)
    {
        const string type = "user";
        const string contentType = "text";
        var json = JsonSerializer.Serialize(new { type, message = new { role = type, content = new[] { new { type = contentType, text } } } });
        return Encoding.ASCII.GetBytes(json + '\n');
    }

    internal AiPromptAcceptResult TryAccept(string messageId, string text)
    {
        // Serialization happens before taking the lock, which keeps the critical section short.
        var encoded = EncodeUserMessage(text);
        lock (_lock)
        {
            // A duplicate id is answered with its existing status before the state is checked, so
            // a retry of a known message still gets its status even while the run is ending.
            if (_messages.TryGetValue(messageId, out var known))
                return new AiPromptAcceptResult(AiPromptAcceptOutcome.Known, known);
            if (_state != AiPromptRunState.Running)
                return new AiPromptAcceptResult(AiPromptAcceptOutcome.RunEnding, AiPromptMessageStatus.Accepted);

            _messages[messageId] = AiPromptMessageStatus.Accepted;
            _order.Add(messageId);
            _accepted++;
            _queue.Enqueue((messageId, encoded));
        }
        // Wakes the write loop so the newly queued line gets written.
        _signal.Release();
        return new AiPromptAcceptResult(AiPromptAcceptOutcome.Accepted, AiPromptMessageStatus.Accepted);
    }

    internal bool TryGetStatus(string messageId, out AiPromptMessageStatus status)
    {
        lock (_lock) return _messages.TryGetValue(messageId, out status);
    }

    /// <summary>
    /// Marks the oldest written message as Delivered and returns its id. Returns null when the run
    /// is frozen or no write is outstanding, so stray replays are ignored.
    /// </summary>
    internal string? OnEcho()
    {
        lock (_lock)
        {
            if (_frozen || _awaitingEcho.Count == 0) return null;
            var id = _awaitingEcho.Dequeue();
            _confirmed++;
            _messages[id] = AiPromptMessageStatus.Delivered;
            return id;
        }
    }

    /// <summary>
    /// The run ends only when every accepted message has been echoed. For example, with 3 accepted
    /// and 2 confirmed, the run stays Running and the pending message can still be delivered.
    /// Ending also stops TryAccept, and closeRequested lets the writer close stdin.
    /// </summary>
    internal void OnResult()
    {
        lock (_lock)
        {
            if (_state != AiPromptRunState.Running || _accepted != _confirmed) return;
            _state = AiPromptRunState.Ending;
            _closeRequested = true;
        }
        _signal.Release();
    }

    internal void Abort() => Freeze(AiPromptRunState.Ending);

    internal void OnProcessExited() => Freeze(AiPromptRunState.Closed);

    /// <summary>
    /// Returns the follow-up ids (every one except the first message) that a freeze marked
    /// NotDelivered, in acceptance order.
    /// </summary>
    internal IReadOnlyList<string> NotDeliveredFollowUps()
    {
        lock (_lock)
            return _order.Skip(1).Where(id => _messages[id] == AiPromptMessageStatus.NotDelivered).ToList();
    }

    /// <summary>
    /// Messages that are queued or written but not echoed are still Accepted, so they become
    /// NotDelivered, while Delivered messages keep their status. Clearing both queues and
    /// cancelling the token stops any write in progress, and the release wakes the loop so it can
    /// exit.
    /// </summary>
    private void Freeze(AiPromptRunState state)
    {
        lock (_lock)
        {
            if (_state != AiPromptRunState.Closed) _state = state;
            _frozen = true;
            foreach (var messageId in _order)
                if (_messages[messageId] == AiPromptMessageStatus.Accepted)
                    _messages[messageId] = AiPromptMessageStatus.NotDelivered;
            _queue.Clear();
            _awaitingEcho.Clear();
            _closeRequested = true;
        }
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        _signal.Release();
    }

    /// <summary>
    /// An item is moved from the queue to the awaiting-echo list under the lock before it is
    /// written, so an echo that arrives during the write can find it. The loop exits only when the
    /// queue is empty and a close has been requested. Otherwise it sleeps on the signal.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        while (true)
        {
            (string Id, byte[]? Line) item;
            lock (_lock)
            {
                if (_queue.Count > 0)
                {
                    item = _queue.Dequeue();
                    _awaitingEcho.Enqueue(item.Id);
                }
                else if (_closeRequested)
                {
                    break;
                }
                else item = default;
            }

            if (item.Line is null)
            {
                await _signal.WaitAsync().ConfigureAwait(false);
                continue;
            }

            // A failed or cancelled write freezes the run as Ending. On its next pass the loop
            // then sees an empty queue and a close request, and exits.
            try { await _input.WriteLineAsync(item.Line, _stop.Token).ConfigureAwait(false); }
            catch (Exception) { Freeze(AiPromptRunState.Ending); }
        }
        // Closing stdin after the loop tells the CLI that no more input is coming.
        try { _input.Close(); } catch (Exception) { }
    }
}

internal sealed class AiPromptRunRegistry
{
    /// <summary>
    /// Only completed runs count toward this cap and this age limit. Runs still in progress stay
    /// registered until Complete is called.
    /// </summary>
    internal const int MaxRetainedRuns = 256;
    internal static readonly TimeSpan Retention = TimeSpan.FromMinutes(30);

    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private readonly Dictionary<string, AiPromptRun> _runs = new(StringComparer.Ordinal);
    private readonly Queue<AiPromptRun> _finished = new();

    public AiPromptRunRegistry(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    internal void Add(AiPromptRun run) { lock (_lock) _runs[run.RunId] = run; }

    internal AiPromptRun? Find(string runId)
    {
        lock (_lock)
        {
            // Pruning before the lookup means a run that expired but was not yet removed is never
            // returned.
            Prune();
            return _runs.GetValueOrDefault(runId);
        }
    }

    internal void Complete(AiPromptRun run)
    {
        lock (_lock)
        {
            // A second Complete call is ignored, so a run is enqueued once and keeps its first
            // completion time.
            if (run.CompletedAt.HasValue) return;
            run.CompletedAt = _time.GetUtcNow();
            _finished.Enqueue(run);
            Prune();
        }
    }

    /// <summary>
    /// Runs enter the finished queue in completion order, so the front is always the oldest. For
    /// example, a run completed at time T is removed by the first Find or Complete at or after T+30
    /// minutes, or sooner once more than 256 runs have finished.
    /// </summary>
    private void Prune()
    {
        var cutoff = _time.GetUtcNow() - Retention;
        while (_finished.Count > MaxRetainedRuns || (_finished.Count > 0 && _finished.Peek().CompletedAt <= cutoff))
            _runs.Remove(_finished.Dequeue().RunId);
    }
}

/// <summary>Copies the CLI's newline-delimited JSON output: one UTF-8 JSON object per \n-terminated line.</summary>
internal static class AiPromptNdjsonPump
{
    /// <summary>
    /// A line over 8 MiB is not forwarded. It is replaced by a prompt_overflow record that gives
    /// its size.
    /// </summary>
    internal const int MaxCliLineBytes = 8 * 1024 * 1024;
    private static readonly byte[] Newline = "\n"u8.ToArray();

    internal static async Task CopyAsync(Stream stdout, Stream output, AiPromptRun? run, CancellationToken ct)
    {
        var readBuffer = new byte[64 * 1024];
        var line = new MemoryStream(64 * 1024);
        try
        {
            // The sniffer exists only when a run is given. Without a run, every line is forwarded
            // unchanged.
            var sniffer = run is null ? null : new TopLevelSniffer();
            var dropping = false;
            long droppedBytes = 0;

            while (true)
            {
                var read = await stdout.ReadAsync(readBuffer.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0) break;
                // Each pass handles one line segment, up to the next newline or the end of the
                // chunk. Setting offset to end and then the loop's increment together skip past
                // the newline byte.
                for (var offset = 0; offset < read; offset++)
                {
                    var newline = Array.IndexOf(readBuffer, (byte)'\n', offset, read - offset);
                    var end = newline < 0 ? read : newline;
                    var length = end - offset;
                    // The sniffer sees every byte, including bytes of a line being dropped, so an
                    // oversized echo or result line is still recognized.
                    sniffer?.Feed(readBuffer.AsSpan(offset, length));
                    if (dropping)
                        droppedBytes += length;
                    else if (line.Length + length > MaxCliLineBytes)
                    {
                        // Everything buffered so far plus this segment is counted as dropped. For
                        // example, with 8 MiB buffered and a 10-byte segment, 8 MiB + 10 bytes are
                        // counted, and later segments of the same line add to that total.
                        droppedBytes = line.Length + length;
                        line.SetLength(0);
                        dropping = true;
                    }
                    else if (length > 0) line.Write(readBuffer, offset, length);
                    offset = end;

                    // No newline in the rest of the chunk means the line continues in the next
                    // read.
                    if (newline < 0) break;
                    await EndLineAsync(output, line, dropping, droppedBytes, run, sniffer, ct).ConfigureAwait(false);
                    dropping = false;
                    droppedBytes = 0;
                    line.SetLength(0);
                }
            }

            // Emits a final line that has no trailing newline when the stream ends.
            if (dropping || line.Length > 0)
                await EndLineAsync(output, line, dropping, droppedBytes, run, sniffer, ct).ConfigureAwait(false);
        }
        finally
        {
            line?.Dispose();
        }
    }

    private static async Task EndLineAsync(Stream output, MemoryStream line, bool dropped, long droppedBytes,
        AiPromptRun? run, TopLevelSniffer? sniffer, CancellationToken ct)
    {
        // The sniffer's result is read and then reset, so each line is judged on its own bytes.
        if (run is not null && sniffer is not null)
        {
            var type = sniffer.Type;
            var replay = sniffer.IsReplay;
            sniffer.Reset();
            // Replayed user lines are never forwarded. They become a prompt_echo only when a
            // written message was waiting for an echo.
            if (type == "user" && replay)
            {
                if (run.OnEcho() is { } echo)
                    await WriteJsonLineAsync(output, new { type = "prompt_echo", messageId = echo }, ct).ConfigureAwait(false);
                return;
            }
            await ForwardAsync(output, line, dropped, droppedBytes, ct).ConfigureAwait(false);
            // OnResult runs after the result line has been forwarded and flushed.
            if (type == "result") run.OnResult();
            return;
        }
        await ForwardAsync(output, line, dropped, droppedBytes, ct).ConfigureAwait(false);
    }

    private static async Task ForwardAsync(Stream output, MemoryStream line, bool dropped, long droppedBytes, CancellationToken ct)
    {
        if (dropped)
        {
            await WriteJsonLineAsync(output, new { type = "prompt_overflow", droppedBytes }, ct).ConfigureAwait(false);
            return;
        }
        // A kept line is at most 8 MiB, so the checked cast to int cannot overflow.
        var length = checked((int)line.Length);
        var buffer = line.GetBuffer();
        // Strips one trailing carriage return so that CRLF output is forwarded with a plain \n.
        if (length > 0 && buffer[length - 1] == (byte)'\r') length--;
        if (length > 0) await output.WriteAsync(buffer.AsMemory(0, length), ct).ConfigureAwait(false);
        await output.WriteAsync(Newline.AsMemory(), ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static async Task WriteJsonLineAsync(Stream output, object value, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value) + '\n');
        await output.WriteAsync(bytes, ct).ConfigureAwait(false);
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Extracts the top-level "type" string and "isReplay" flag from a JSON line fed in chunks.</summary>
    internal sealed class TopLevelSniffer
    {
        /// <summary>
        /// Streaming state machine: it tracks nesting depth and string and escape state, and at
        /// depth 1 it captures keys and string values. Type is set when a string value follows the
        /// key "type". IsReplay is set when the key "isReplay" has a bare value starting with 't'.
        /// </summary>
        private enum Capture { None, Key, Value }

        /// <summary>
        /// A key or value longer than 64 bytes is captured as null, so it can match neither "type"
        /// nor "isReplay".
        /// </summary>
        private const int MaxCapture = 64;
        private readonly byte[] _capture = new byte[MaxCapture];
        private int _captureLength;
        private bool _captureOverflow;
        private Capture _capturing;
        private int _depth;
        private bool _inString, _escape;
        private bool _expectKey, _valueNext;
        private string? _key;

        internal string? Type { get; private set; }
        internal bool IsReplay { get; private set; }

        internal void Reset()
        {
            _captureLength = 0;
            _captureOverflow = false;
            _capturing = Capture.None;
            _depth = 0;
            _inString = _escape = _expectKey = _valueNext = false;
            _key = null;
            Type = null;
            IsReplay = false;
        }

        internal void Feed(ReadOnlySpan<byte> bytes)
        {
            const byte quote = (byte)'"';
            foreach (var b in bytes)
            {
                if (_inString)
                {
                    if (_escape) { _escape = false; Append(b); continue; }
                    if (b == '\\') { _escape = true; Append(b); continue; }
                    if (b == quote) { _inString = false; EndString(); continue; }
                    Append(b);
                    continue;
                }
                switch (b)
                {
                    case (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n':
                        break;
                    case (byte)'{' or (byte)'[':
                        _depth++;
                        // Only a top-level object starts in key position. With a top-level array
                        // nothing is captured.
                        if (_depth == 1) _expectKey = b == '{';
                        else if (_depth == 2) _valueNext = false;
                        break;
                    case (byte)'}' or (byte)']':
                        _depth--;
                        break;
                    case quote:
                        _inString = true;
                        if (_depth == 1 && _expectKey) StartCapture(Capture.Key);
                        else if (_depth == 1 && _valueNext) { _valueNext = false; StartCapture(Capture.Value); }
                        break;
                    case (byte)':':
                        if (_depth == 1) { _expectKey = false; _valueNext = true; }
                        break;
                    case (byte)',':
                        if (_depth == 1) { _expectKey = true; _valueNext = false; }
                        break;
                    default:
                        if (_depth == 1 && _valueNext)
                        {
                            // Only the first byte of a bare literal is looked at: "true" sets the
                            // flag, while "false", "null" and numbers do not. The letters after it
                            // are ignored once _valueNext is cleared.
                            if (_key == "isReplay" && b == 't') IsReplay = true;
                            _valueNext = false;
                        }
                        break;
                }
            }
        }

        private void StartCapture(Capture capture)
        {
            _capturing = capture;
            _captureLength = 0;
            _captureOverflow = false;
        }

        private void Append(byte b)
        {
            if (_capturing == Capture.None) return;
            if (_captureLength < MaxCapture) _capture[_captureLength++] = b;
            else _captureOverflow = true;
        }

        private void EndString()
        {
            var target = _capturing;
            _capturing = Capture.None;
            if (target == Capture.None) return;
            var text = _captureOverflow ? null : Encoding.UTF8.GetString(_capture, 0, _captureLength);
            if (target == Capture.Key) { _key = text; return; }
            if (_key == "type") Type = text;
        }
    }
}
