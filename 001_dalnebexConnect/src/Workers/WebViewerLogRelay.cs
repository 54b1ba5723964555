using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// Drains <see cref="BridgeLogChannel"/> and forwards the lines to the web viewer's log
/// console. The receipt path never blocks (it only writes the channel); this background task
/// is where send back-pressure shows up, and the bounded channel absorbs it.
/// - Batches bursts into one bridge↔web WS frame.
/// - Redacts a backstop secret pattern before sending. API logger templates are
///   still the first line of defence for secret-bearing values.
/// - Counts and reports channel drops rather than blocking the producer.
/// - A failed send drops that batch and the channel keeps accepting — the drain never
///   backpressures into API threads.
/// </summary>
public sealed class WebViewerLogRelay : BackgroundService
{
    internal const int MaxBatchLines = 64;
    internal static readonly TimeSpan BatchLinger = TimeSpan.FromMilliseconds(120);

    private readonly BridgeLogChannel _channel;
    private readonly WebViewerBridge _bridge;
    private readonly ILogger<WebViewerLogRelay> _logger;
    private long _reportedDrops;

    public WebViewerLogRelay(BridgeLogChannel channel, WebViewerBridge bridge,
        ILogger<WebViewerLogRelay> logger)
    {
        _channel = channel;
        _bridge = bridge;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Ends when the channel completes; cancellation exits through the catch below.
            while (await _channel.Reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
            {
                // Let the burst accumulate for a beat so one WS frame carries many lines
                // instead of one frame per line.
                await Task.Delay(BatchLinger, stoppingToken).ConfigureAwait(false);

                var batch = DrainBatch();
                if (batch.Count > 0)
                {
                    try
                    {
                        await _bridge.SendLogAsync(batch, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Relay, not back-pressure: this batch is lost, the pipeline lives.
                        _logger.LogDebug(ex, "WebViewerLogRelay: log frame send failed ({Count} lines dropped)",
                            batch.Count);
                    }
                    // Runs after every non-empty batch, including one whose send failed.
                    ReportDrops();
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private System.Collections.Generic.List<BridgeLogLine> DrainBatch()
    {
        // Capacity is the queued count plus one, never above 64; 10 queued gives 11.
        var batch = new System.Collections.Generic.List<BridgeLogLine>(
            Math.Min(MaxBatchLines, _channel.Reader.Count + 1));
        // Caps each frame at 64 lines; a backlog of 200 goes out as four frames, each after
        // another 120 ms linger, since the loop wakes at once while lines remain.
        while (batch.Count < MaxBatchLines && _channel.Reader.TryRead(out var line))
        {
            // The with-expression copies the line, so only the sent copy carries the redacted
            // message.
            batch.Add(line with { Message = SecretRedactor.Redact(line.Message) });
        }
        return batch;
    }

    private void ReportDrops()
    {
        var dropped = _channel.Dropped;
        // Dropped is a running total, so only growth since the last report is logged, and the
        // logged value is the total, not the increase.
        if (dropped <= _reportedDrops) return;
        // Drops are counted by the channel and reported here at Debug level.
        _logger.LogDebug("WebViewerLogRelay: {Dropped} bridge log line(s) dropped by backpressure", dropped);
        _reportedDrops = dropped;
    }
}
