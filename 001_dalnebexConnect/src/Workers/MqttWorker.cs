/*
 * Bridges an MQTT broker and the shared SignalStore: each connect rebuilds per-topic state from
 * the interface configuration, registers every configured signal in the store, subscribes to the
 * topics that feed read signals, and starts timed publish loops for Json topics that carry write
 * signals. Incoming messages are routed by topic to a process-image decoder, a Json codec or a
 * plain text parser, and the decoded values land in the store. Outgoing traffic comes from store
 * subscriptions: plain write signals and mirrored signals publish one message per value change,
 * while Json topics publish their whole encoded image on each timer tick. Configuration,
 * out-of-bounds and parse issues are gathered under one lock and republished together as the
 * worker's signal issues. A separate discovery path connects its own short-lived client, samples
 * every topic for ten seconds and turns UTF-8 text payloads into signal candidates.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Protocol;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Workers;

/// <summary>
/// MQTT worker. Subscribe loop plus a publish side: a Json topic with write
/// signals is serialized and published on every tick of its publish interval.
/// Write signals of plain topics publish one message per write while the
/// write gate is open.
/// </summary>
public sealed class MqttWorker : WorkerBase, IDiscoveryCapable
{
    /// <summary>
    /// Fields from here down to the JSON interval map are rebuilt by ConnectAsync and are keyed by
    /// the topic string, except the two routing maps, which are keyed by signal name.
    /// </summary>
    private readonly InterfaceConfig _config;
    private readonly ConnectConfig? _fullConfig;
    private readonly SignalStore _store;
    private readonly ILogger<MqttWorker> _logger;
    /// <summary>
    /// Signal name to outbound mirror topic, filled by RegisterMirrorSignals and read by
    /// PublishMirrorAsync.
    /// </summary>
    private readonly Dictionary<string, string> _mirrorTopics = new();
    private readonly Dictionary<string, ProcessImageDecoder> _decoders = new();
    private readonly Dictionary<string, JsonTopicCodec> _jsonCodecs = new();
    private readonly Dictionary<string, JsonTopicStats> _jsonStats = new();
    private readonly Dictionary<string, int> _jsonIntervals = new();
    /// <summary>
    /// Holds at most one parse issue per Json topic, the latest distinct message; this map and the
    /// issue and stats collections below are guarded by _issueLock, because the message handler,
    /// the publish loops and StatusDetails reach them from different threads.
    /// </summary>
    private readonly Dictionary<string, SignalIssue> _jsonIssuesByTopic = new();
    private readonly object _issueLock = new();
    private readonly List<SignalIssue> _configIssues = new();
    /// <summary>
    /// Out-of-bounds issues from the latest process-image decode, per topic; an entry is removed
    /// once a decode reports none.
    /// </summary>
    private readonly Dictionary<string, List<SignalIssue>> _oobByTopic = new();
    private readonly Dictionary<string, MqttTopicConfig> _topicConfigs = new();
    /// <summary>
    /// Signal name to the topic that its writes are published to, for plain topics and for
    /// top-level signals.
    /// </summary>
    private readonly Dictionary<string, string> _writeTopics = new();
    /// <summary>
    /// Publish-loop tasks started for this connection; StopJsonPublishLoopsAsync awaits them and
    /// then empties the list.
    /// </summary>
    private readonly List<Task> _publishLoops = new();
    private IMqttClient? _client;
    private CancellationTokenSource? _publishCts;

    // Every publish carries the whole current image, so a skipped tick loses
    // nothing -- the next one carries the current value.
    private const int MinPublishIntervalMs = 20;
    /// <summary>
    /// With the lower limit, ClampPublishInterval keeps every Json publish interval between 20 ms
    /// and 60000 ms.
    /// </summary>
    private const int MaxPublishIntervalMs = 60000;
    /// <summary>
    /// Set the first time PublishAllowed finds the gate closed, so that warning is logged only once
    /// per worker instance.
    /// </summary>
    private bool _writeGateWarned;

    /// <summary>
    /// A topic with no topic configuration, such as a mirror topic or the address of a top-level
    /// signal, is published retained; otherwise the topic's own Retained flag decides.
    /// </summary>
    private bool RetainFor(string topic)
        => !_topicConfigs.TryGetValue(topic, out var tc) || tc.Retained;

    protected override int ReconnectDelaySec => _config.ReconnectDelaySec;

    /// <summary>
    /// Composes the worker name from the MQTT interface type and the configured interface id, and
    /// the log templates use it.
    /// </summary>
    public override string WorkerName => $"{InterfaceType.Mqtt}:{_config.Id}";
    public string InterfaceId => _config.Id;

    /// <summary>True only when both the Web-to-PLC switch and the write seat allow writing.</summary>
    internal bool ShouldWriteToPlc => _config.AllowWebToPlc && HasWriteSeat;

    /// <summary>
    /// Without the full configuration, RegisterMirrorSignals returns early, so a worker built this
    /// way publishes no mirror signals.
    /// </summary>
    public MqttWorker(InterfaceConfig config, SignalStore store, ILogger<MqttWorker> logger)
        : this(config, null, store, logger)
    {
    }

    public MqttWorker(
        InterfaceConfig config,
        ConnectConfig? fullConfig,
        SignalStore store,
        ILogger<MqttWorker> logger)
        : base(logger)
    {
        _config = config;
        _fullConfig = fullConfig;
        _store = store;
        _logger = logger;
    }

    protected override async Task ConnectAsync(CancellationToken ct)
    {
        // Each connect creates a fresh client; DisconnectAsync disposes the previous one and sets
        // the field back to null.
        var factory = new MqttClientFactory();
        _client = factory.CreateMqttClient();

        var brokerUrl = _config.BrokerUrl ?? "mqtt://localhost:1883";
        var uri = new Uri(brokerUrl);

        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(uri.Host, uri.Port > 0 ? uri.Port : 1883)
            .WithClientId($"dalnebex-Connect-{_config.Id}")
            .WithTimeout(ConnectTimeout)
            .Build();

        // The client connects before any cached state is cleared, so a failed connect throws
        // before touching the store subscriptions or the issue lists.
        await _client.ConnectAsync(options, ct);

        // A reconnect rebuilds all topic state from the configuration; leftovers from the previous
        // session would keep stale decoders, routes and duplicate store subscriptions.
        _topicConfigs.Clear();
        _decoders.Clear();
        _jsonCodecs.Clear();
        _jsonIntervals.Clear();
        _writeTopics.Clear();
        _mirrorTopics.Clear();
        ClearStoreSubscriptions();

        // The issue and stats collections are cleared under the lock, because StatusDetails and
        // the issue publisher may read them at the same moment.
        lock (_issueLock)
        {
            _configIssues.Clear();
            _oobByTopic.Clear();
            _jsonIssuesByTopic.Clear();
            _jsonStats.Clear();
        }

        foreach (var topic in _config.Topics)
        {
            _topicConfigs[topic.Topic] = topic;

            if (IsProcessImage(topic))
            {
                var decoder = new ProcessImageDecoder();
                // Entries the decoder rejects while compiling the byte map are only logged here;
                // the structured CompileIssues below are the ones reported as signal issues.
                decoder.Compile(topic.Signals, out var mapWarnings);
                foreach (var warning in mapWarnings)
                    _logger.LogWarning(
                        "{Worker} :{Topic}: process image byte map rejected entry: {Warning}",
                        WorkerName, topic.Topic, warning);
                foreach (var warning in decoder.Validate())
                    _logger.LogWarning(
                        "{Worker} :{Topic}: process image byte map issue: {Warning}",
                        WorkerName, topic.Topic, warning);
                lock (_issueLock)
                {
                    foreach (var issue in decoder.CompileIssues)
                        _configIssues.Add(issue with { Topic = topic.Topic });
                }
                decoder.Reset();
                _decoders[topic.Topic] = decoder;
            }
            else if (IsJson(topic))
            {
                BuildJsonCodec(topic);
            }

            foreach (var sig in topic.Signals)
            {
                var type = TypeOf(topic, sig);
                // Every topic signal is registered in the store, whatever the topic mode, so the
                // codecs and decoders have a store entry to read from and write to.
                _store.Register(sig.Name, type, InitialValue(sig));

                // Process-image and Json topics take writes through their codec
                // as one message per topic, never one message per signal.
                if (IsProcessImage(topic) || IsJson(topic)) continue;

                // Only plain topics reach this point, and each write signal gets its own per-value
                // publish route to the topic.
                if (type.Contains("Write", StringComparison.OrdinalIgnoreCase))
                {
                    RegisterWriteTopic(sig.Name, topic.Topic);
                }
            }
        }

        // Configuration issues are published once all topics are compiled, so the list already
        // includes the process-image map issues and any clamped publish intervals.
        PublishSignalIssues();

        foreach (var sig in _config.Signals)
        {
            var type = ResolveType(sig);
            // Top-level signals start at false when their resolved type contains Bool and at 0f
            // otherwise, so an Int signal starts as a float zero here, unlike InitialValue for
            // topic signals.
            _store.Register(sig.Name, type, type.Contains("Bool", StringComparison.OrdinalIgnoreCase) ? false : 0f);

            if (type.Contains("Write", StringComparison.OrdinalIgnoreCase))
            {
                // A top-level write signal publishes to its ProtocolAddress; a blank address
                // leaves it without a route.
                RegisterWriteTopic(sig.Name, sig.ProtocolAddress);
            }
        }

        RegisterMirrorSignals();

        var subscribeOptions = new MqttClientSubscribeOptionsBuilder();
        var subscribed = false;

        foreach (var topic in _config.Topics)
        {
            // A Json topic is subscribed only when it has at least one read signal, so one with no
            // signals is not subscribed; a process-image topic is always subscribed, and a plain
            // topic is subscribed when it has no signals or has any read signal.
            var needsSubscribe = IsJson(topic)
                ? topic.Signals.Any(s => !TypeOf(topic, s).Contains("Write", StringComparison.OrdinalIgnoreCase))
                : IsProcessImage(topic) ||
                  topic.Signals.Count == 0 ||
                  topic.Signals.Any(s => !TypeOf(topic, s).Contains("Write", StringComparison.OrdinalIgnoreCase));

            if (needsSubscribe)
            {
                subscribeOptions.WithTopicFilter(topic.Topic, MapQos(topic.Qos));
                subscribed = true;
            }
        }

        foreach (var sig in _config.Signals)
        {
            if (!ResolveType(sig).Contains("Write", StringComparison.OrdinalIgnoreCase))
            {
                // Top-level read signals always subscribe at QoS 1, whatever the topic settings
                // say.
                subscribeOptions.WithTopicFilter(sig.ProtocolAddress, MqttQualityOfServiceLevel.AtLeastOnce);
                subscribed = true;
            }
        }

        // The handler is attached before SubscribeAsync, so messages delivered right after
        // subscribing, such as retained ones, are not missed.
        _client.ApplicationMessageReceivedAsync += HandleApplicationMessage;

        // When no filter was added, the subscribe call is skipped altogether instead of sending an
        // empty request.
        if (subscribed)
        {
            await _client.SubscribeAsync(subscribeOptions.Build(), ct);
        }

        // Publish after the store is registered and wired, so a topic can both
        // be fed from and drive signals.
        StartJsonPublishLoops();
    }

    /// <summary>
    /// Splits a Json topic's signals into reads and writes and builds its codec; a signal with an
    /// empty name is skipped and never reaches the codec.
    /// </summary>
    private void BuildJsonCodec(MqttTopicConfig topic)
    {
        // Write signals are kept apart from read signals; only a topic with
        // write signals gets a publish loop.
        var reads = new List<SignalConfig>();
        var writes = new List<SignalConfig>();
        foreach (var sig in topic.Signals)
        {
            if (string.IsNullOrEmpty(sig.Name)) continue;
            if (ResolveJsonType(sig).Contains("Write", StringComparison.OrdinalIgnoreCase))
                writes.Add(sig);
            else
                reads.Add(sig);
        }

        var codec = new JsonTopicCodec(reads, writes, JsonTopicCodec.ParseEncoding(topic.Encoding));
        _jsonCodecs[topic.Topic] = codec;

        // The interval is stored for every Json topic, but StartJsonPublishLoops only uses it when
        // the codec has write signals.
        var intervalMs = ClampPublishInterval(topic);
        _jsonIntervals[topic.Topic] = intervalMs;

        lock (_issueLock)
            _jsonStats[topic.Topic] = new JsonTopicStats();

        _logger.LogInformation(
            "{Worker} :{Topic}: json topic compiled ({Scalars} signals, {Strings} strings, {Encoding}){Interval}",
            WorkerName, topic.Topic, reads.Count, writes.Count, JsonTopicCodec.ParseEncoding(topic.Encoding),
            writes.Count > 0 ? $", publish every {intervalMs} ms" : "");
    }

    /// <summary>
    /// Forces the publish interval into the allowed range and warns when the
    /// configuration asked for something outside it -- never a hard error.
    /// </summary>
    private int ClampPublishInterval(MqttTopicConfig topic)
    {
        // Worked example: 5 ms becomes 20 ms and 120000 ms becomes 60000 ms, and each of those is
        // logged and added as a Config issue, while 100 ms passes through unchanged.
        var requested = topic.PublishIntervalMs;
        var effective = Math.Clamp(requested, MinPublishIntervalMs, MaxPublishIntervalMs);

        if (effective != requested)
        {
            _logger.LogWarning(
                "{Worker} :{Topic}: publish_interval_ms {Requested} ms is outside [{Min} .. {Max}] ms, clamped to {Effective} ms",
                WorkerName, topic.Topic, requested, MinPublishIntervalMs, MaxPublishIntervalMs, effective);

            lock (_issueLock)
            {
                _configIssues.Add(new SignalIssue(topic.Topic, "Config",
                    $"publish_interval_ms {requested} ms outside the allowed {MinPublishIntervalMs}..{MaxPublishIntervalMs} ms range, running at {effective} ms", topic.Topic));
            }
        }

        return effective;
    }

    /// <summary>
    /// Starts one cadenced publish loop per Json topic with write signals,
    /// after the whole topic list has been built.
    /// </summary>
    private void StartJsonPublishLoops()
    {
        // A fresh token source is made on every connect; StopJsonPublishLoopsAsync cancels and
        // disposes it on disconnect.
        _publishCts = new CancellationTokenSource();
        var ct = _publishCts.Token;

        foreach (var topic in _config.Topics)
        {
            // Loops start only for Json topics whose codec was built and has at least one write
            // signal.
            if (!IsJson(topic) || !_jsonCodecs.TryGetValue(topic.Topic, out var codec) || codec.WriteSignalCount == 0) continue;

            JsonTopicStats? stats;
            lock (_issueLock)
            {
                // Stats are read under the lock, and a topic without a stats entry gets no loop.
                if (!_jsonStats.TryGetValue(topic.Topic, out stats)) continue;
            }

            // Falls back to the 20 ms minimum if no interval was recorded for the topic.
            var intervalMs = _jsonIntervals.TryGetValue(topic.Topic, out var ms) ? ms : MinPublishIntervalMs;
            _publishLoops.Add(PublishJsonLoopAsync(topic, codec, stats, intervalMs, ct));
        }
    }

    /// <summary>
    /// One full-image publish per tick, skipped rather than queued when the
    /// previous one is still in flight.
    /// </summary>
    private async Task PublishJsonLoopAsync(
        MqttTopicConfig topic,
        JsonTopicCodec codec,
        JsonTopicStats stats,
        int intervalMs,
        CancellationToken ct)
    {
        // Example: with a 20 ms interval and a publish that takes about 50 ms, the tick that
        // starts the publish sets the flag, the next ticks in that span count as skipped, and the
        // first tick after the flag clears starts a new publish.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));
        var inFlight = 0;
        Task? pending = null;
        try
        {
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    // The flag goes from 0 to 1 only when no publish is running; any other outcome
                    // means the previous publish is still in flight, so this tick is counted and
                    // dropped instead of queued.
                    if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
                    {
                        Interlocked.Increment(ref stats.SkippedTicks);
                        continue;
                    }

                    // Only the latest publish task is kept, so that the finally block can await it
                    // when the loop ends.
                    pending = PublishJsonImageAsync(topic, codec);
                    // The continuation clears the flag whether the publish finished or faulted,
                    // and it runs on the default scheduler, outside the loop's own flow.
                    _ = pending.ContinueWith(_ => Interlocked.Exchange(ref inFlight, 0),
                        CancellationToken.None,
                        TaskContinuationOptions.RunContinuationsAsynchronously,
                        TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // An in-flight publish is drained so it is never left unobserved.
            if (pending != null)
            {
                // Waiting here holds the loop task open until its last publish ends, so
                // StopJsonPublishLoopsAsync does not return while a publish still uses the client.
                try { await pending; }
                catch { }
            }
        }
    }

    private async Task PublishJsonImageAsync(MqttTopicConfig topic, JsonTopicCodec codec)
    {
        // The client is read once into a local, so DisconnectAsync setting the field to null
        // mid-publish does not swap the client under this call.
        var client = _client;
        if (client == null || !PublishAllowed()) return;

        try
        {
            // The codec pulls every value it encodes from the store through the getter, so each
            // message holds the store's values at encode time.
            var payload = new ReadOnlySequence<byte>(codec.Encode(_store.Get));

            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic.Topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MapQos(topic.Qos))
                .WithRetainFlag(RetainFor(topic.Topic))
                .Build();

            // The publish is not tied to the loop token, so cancelling the loop lets a started
            // publish finish instead of cutting it off midway.
            await client.PublishAsync(message, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Failures are logged per tick and never escape, so one failed publish does not end
            // the loop.
            _logger.LogWarning(ex, "{Worker} :{Topic}: json publish failed", WorkerName, topic.Topic);
        }
    }

    /// <summary>
    /// Cancels every publish loop, then awaits them before the caller lets go
    /// of the client.
    /// </summary>
    private async Task StopJsonPublishLoopsAsync()
    {
        if (_publishCts != null)
        {
            // Cancellation ends every loop's timer wait; exceptions thrown while cancelling are
            // swallowed.
            try { await _publishCts.CancelAsync(); } catch { }
        }

        if (_publishLoops.Count > 0)
        {
            // The wait ensures no loop is still running when the client is disconnected and
            // disposed.
            try { await Task.WhenAll(_publishLoops); }
            catch { }
            _publishLoops.Clear();
        }

        _publishCts?.Dispose();
        _publishCts = null;
    }

    /// <summary>
    /// Reports a rejected Json payload once per distinct message. The store
    /// keeps its last values.
    /// </summary>
    private void UpdateJsonParseIssue(string topic, string message)
    {
        lock (_issueLock)
        {
            // A repeat of the same message for the topic returns early, so a stream of identical
            // bad payloads logs and republishes the issue once.
            if (_jsonIssuesByTopic.TryGetValue(topic, out var existing) && existing.Message == message) return;
            _jsonIssuesByTopic[topic] = new SignalIssue(topic, "Parse", message, topic);
            PublishSignalIssuesLocked();
            _logger.LogWarning("{Worker} :{Topic}: json payload rejected, keeping last values ({Message})",
                WorkerName, topic, message);
        }
    }

    private Task HandleApplicationMessage(MqttApplicationMessageReceivedEventArgs args)
    {
        var topic = args.ApplicationMessage.Topic;

        if (_topicConfigs.TryGetValue(topic, out var topicConfig))
        {
            if (IsProcessImage(topicConfig) && _decoders.TryGetValue(topic, out var decoder))
            {
                // The payload sequence is copied into one contiguous array before the decoder
                // reads it.
                var payload = args.ApplicationMessage.Payload.ToArray();
                var updates = decoder.Decode(payload, out var outOfBounds);

                // A null out-of-bounds list skips the issue update entirely, while an empty list
                // goes through to UpdateOutOfBoundsIssues.
                if (outOfBounds != null)
                    UpdateOutOfBoundsIssues(topic, outOfBounds);

                if (updates.Count > 0)
                    _store.SetMany(updates);
            }
            else if (IsJson(topicConfig) && _jsonCodecs.TryGetValue(topic, out var jsonCodec))
            {
                HandleJsonMessage(topic, jsonCodec, args.ApplicationMessage.Payload);
            }
            else
            {
                var payload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload.ToArray());
                // A plain topic feeds its first configured signal; a topic with no signals writes
                // to a store entry named after the topic itself.
                var sig = topicConfig.Signals.FirstOrDefault();
                SetScalar(sig?.Name ?? topic, payload);
            }
        }
        else
        {
            var payload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload.ToArray());
            // A topic without a topic configuration is matched against top-level signals by
            // ProtocolAddress, with the topic name as fallback.
            var sig = _config.Signals.FirstOrDefault(s => s.ProtocolAddress == topic);
            SetScalar(sig?.Name ?? topic, payload);
        }

        return Task.CompletedTask;
    }

    private void HandleJsonMessage(string topic, JsonTopicCodec codec, ReadOnlySequence<byte> payload)
    {
        JsonTopicStats? stats;
        lock (_issueLock)
        {
            _jsonStats.TryGetValue(topic, out stats);
        }

        // A single-segment payload is decoded straight from its span without copying; only a
        // multi-segment payload is flattened into an array.
        var result = payload.IsSingleSegment
            ? codec.Decode(payload.FirstSpan)
            : codec.Decode(payload.ToArray());

        if (stats != null)
        {
            Interlocked.Increment(ref stats.Received);
            // Records the encoding the codec reports for this payload; StatusDetails shows it by
            // enum name, and only a negative value shows as null.
            stats.DetectedEncoding = (int)result.Detected;
            if (result.RejectedKeys > 0)
                Interlocked.Add(ref stats.RejectedKeys, result.RejectedKeys);
            if (result.Error != null)
                Interlocked.Increment(ref stats.ParseErrors);
        }

        // On a parse error the store is left untouched, so the signals keep their last values.
        if (result.Error != null)
        {
            UpdateJsonParseIssue(topic, result.Error);
            return;
        }

        // Only the values the codec reports as changed go to the store.
        if (result.Changed.Count > 0)
            _store.SetMany(result.Changed);
    }

    /// <summary>
    /// Parses a text payload by the store type of the signal, and a payload that does not parse for
    /// that type is dropped without changing the store.
    /// </summary>
    private void SetScalar(string name, string payload)
    {
        var type = _store.GetType(name);

        if (type != null)
        {
            // For a Bool type, "true" or "false" is parsed first, then any number, where non-zero
            // means true: "1" sets true and "0.0" sets false.
            if (type.Contains("Bool", StringComparison.OrdinalIgnoreCase))
            {
                if (bool.TryParse(payload, out var b))
                    _store.Set(name, b);
                else if (float.TryParse(payload, CultureInfo.InvariantCulture, out var fb))
                    _store.Set(name, fb != 0f);
                return;
            }

            if (type.Contains("Float", StringComparison.OrdinalIgnoreCase))
            {
                if (float.TryParse(payload, CultureInfo.InvariantCulture, out var f))
                    _store.Set(name, f);
                return;
            }

            if (type.Contains("Int", StringComparison.OrdinalIgnoreCase))
            {
                // For an Int type, "3.7" fails the integer parse and the float fallback truncates
                // it to 3.
                if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    _store.Set(name, i);
                else if (float.TryParse(payload, CultureInfo.InvariantCulture, out var fi))
                    _store.Set(name, (int)fi);
                return;
            }

            if (type.Contains("String", StringComparison.OrdinalIgnoreCase))
            {
                _store.Set(name, payload);
                return;
            }
        }

        // With no registered type the payload is tried as bool, then int, then float, so "42" is
        // stored as an int and "4.2" as a float.
        if (bool.TryParse(payload, out var bv))
        {
            _store.Set(name, bv);
        }
        else if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv))
        {
            _store.Set(name, iv);
        }
        else if (float.TryParse(payload, CultureInfo.InvariantCulture, out var fv))
        {
            _store.Set(name, fv);
        }
    }

    private void UpdateOutOfBoundsIssues(string topic, List<SignalIssue> outOfBounds)
    {
        lock (_issueLock)
        {
            _oobByTopic.TryGetValue(topic, out var prev);
            // The issue set is treated as unchanged when the count and the signal order match;
            // when a previous absence meets an empty list, 0 equals 0 and the method returns
            // without logging.
            if ((prev?.Count ?? 0) == outOfBounds.Count &&
                (outOfBounds.Count == 0 || prev!.Select(p => p.Signal).SequenceEqual(outOfBounds.Select(o => o.Signal))))
                return;

            // Each stored issue gets the topic stamped on it; an empty list drops the topic's
            // entry, so its issues clear when decoding is clean again.
            if (outOfBounds.Count > 0)
                _oobByTopic[topic] = outOfBounds.Select(i => i with { Topic = topic }).ToList();
            else
                _oobByTopic.Remove(topic);

            PublishSignalIssuesLocked();

            // The warning lists at most the first ten signal names; the count shows the full
            // number.
            if (outOfBounds.Count > 0)
                _logger.LogWarning("{Worker}: {Count} process image signals rejected as out-of-bounds on {Topic}: {Samples}",
                    WorkerName, outOfBounds.Count, topic, string.Join(", ", outOfBounds.Select(i => i.Signal).Take(10)));
            else
                _logger.LogInformation("{Worker} :{Topic}: all signals within bounds again", WorkerName, topic);
        }
    }

    private void PublishSignalIssues()
    {
        lock (_issueLock) { PublishSignalIssuesLocked(); }
    }

    /// <summary>
    /// Must be called with _issueLock held; it merges configuration, out-of-bounds and Json parse
    /// issues into one new list and hands that to SetSignalIssues.
    /// </summary>
    private void PublishSignalIssuesLocked()
    {
        var all = new List<SignalIssue>(_configIssues);
        foreach (var list in _oobByTopic.Values)
            all.AddRange(list);
        all.AddRange(_jsonIssuesByTopic.Values);
        SetSignalIssues(all);
    }

    /// <remarks>
    /// Routes every write of the signal to its topic.
    /// </remarks>
    private void RegisterWriteTopic(string signalName, string topic)
    {
        // A blank topic registers neither a route nor a store subscription for the signal.
        if (string.IsNullOrWhiteSpace(topic)) return;

        _writeTopics[signalName] = topic;
        // The callback starts the publish and does not wait for it, and the subscription handle is
        // kept in StoreUnsubscribes.
        StoreUnsubscribes.Add(_store.Subscribe(signalName, v => _ = PublishSignalAsync(signalName, v)));
    }

    /// <remarks>
    /// Outbound mirror signals. Every value change of a mirrored signal is
    /// forwarded to the mirror topic.
    /// </remarks>
    private void RegisterMirrorSignals()
    {
        if (_fullConfig == null) return;

        foreach (var mirrored in MirrorResolver.ResolveFor(_fullConfig, _config.Id))
        {
            if (string.IsNullOrEmpty(mirrored.Name)) continue;

            // The topic is the prefix joined straight to the name, so prefix "mirror/" and name
            // "Temp" give "mirror/Temp".
            var topic = mirrored.TopicPrefix + mirrored.Name;
            _mirrorTopics[mirrored.Name] = topic;
            // Each mirrored value change triggers its own publish, and the callback does not wait
            // for it to finish.
            StoreUnsubscribes.Add(_store.Subscribe(mirrored.Name, v => _ = PublishMirrorAsync(mirrored.Name, v)));
        }

        if (_mirrorTopics.Count > 0)
            _logger.LogInformation("{Worker}: {Count} outbound mirror signals registered", WorkerName, _mirrorTopics.Count);
    }

    private async Task PublishMirrorAsync(string signalName, object value)
    {
        using var operation = BeginWriteOperation();
        // A null operation means no write operation was granted, and the value is then not
        // mirrored.
        if (operation == null) return;

        var client = _client;
        // Unlike PublishSignalAsync, this path does not call PublishAllowed, so mirror publishes
        // do not depend on the Web-to-PLC switch.
        if (client == null || !_mirrorTopics.TryGetValue(signalName, out var topic)) return;

        try
        {
            // Mirror messages always use QoS 1, and their retain flag comes from RetainFor, which
            // returns true for any topic without a topic configuration.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(FormatPayload(value))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(RetainFor(topic))
                .Build();

            await client.PublishAsync(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Worker} :{Topic}: failed to mirror signal {Signal}",
                WorkerName, topic, signalName);
        }
    }

    private async Task PublishSignalAsync(string signalName, object value)
    {
        using var operation = BeginWriteOperation();
        if (operation == null) return;

        var client = _client;
        if (client == null || !_writeTopics.TryGetValue(signalName, out var topic)) return;
        // The write gate is checked after the client and route checks, so the one-time warning
        // appears only when there is actually something to publish.
        if (!PublishAllowed()) return;

        try
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(FormatPayload(value))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(RetainFor(topic))
                .Build();

            await client.PublishAsync(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Worker} :{Topic}: failed to publish signal {Signal}",
                WorkerName, topic, signalName);
        }
    }

    /// <summary>Single check of the write gate; a one-time warning makes a closed gate visible instead of silently dropping.</summary>
    private bool PublishAllowed()
    {
        if (ShouldWriteToPlc)
        {
            return true;
        }

        if (!_writeGateWarned)
        {
            _writeGateWarned = true;
            _logger.LogWarning(
                "{Worker}: do not write signals to PLC: interface mode off or master command step not ON",
                WorkerName);
        }

        return false;
    }

    /// <summary>
    /// Formats values culture-invariantly, so 1.5f becomes "1.5" in any locale, a bool becomes
    /// lowercase "true" or "false", and null becomes an empty string.
    /// </summary>
    internal static string FormatPayload(object value) => value switch
    {
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? string.Empty
    };

    protected override async Task ProcessAsync(CancellationToken ct)
    {
        // Throws whenever there is no client or it has dropped its connection; otherwise the cycle
        // only waits UpdateCycleMs, since all message work happens in the handler and the publish
        // loops.
        if (_client == null || !_client.IsConnected)
            throw new Exception("MQTT client is not connected");

        await Task.Delay(_config.UpdateCycleMs, ct);
    }

    protected override async Task DisconnectAsync()
    {
        // Publish loops stop first, so no loop publishes after the store subscriptions and the
        // client are gone.
        await StopJsonPublishLoopsAsync();
        ClearStoreSubscriptions();
        _writeTopics.Clear();

        if (_client != null)
        {
            // The handler is detached before disconnecting, so messages arriving during teardown
            // are no longer written to the store.
            _client.ApplicationMessageReceivedAsync -= HandleApplicationMessage;

            // Disconnect errors are swallowed so the client is still disposed and the field
            // cleared.
            try
            {
                if (_client.IsConnected)
                    await _client.DisconnectAsync();
            }
            catch
            {
            }

            _client.Dispose();
            _client = null;
        }
    }

    /// <summary>
    /// The mode is compared ignoring case; a topic whose mode matches neither ProcessImage nor Json
    /// is handled as a plain topic.
    /// </summary>
    private static bool IsProcessImage(MqttTopicConfig topic)
        => topic.Mode.Equals("ProcessImage", StringComparison.OrdinalIgnoreCase);

    private static bool IsJson(MqttTopicConfig topic)
        => topic.Mode.Equals("Json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Per-topic Json pipeline counters: payloads received, parse errors,
    /// rejected keys and publish ticks skipped because the previous publish
    /// was still in flight. Null while no Json topic is configured.
    /// </summary>
    public override object? StatusDetails
    {
        get
        {
            lock (_issueLock)
            {
                // Only Json topics have stats entries, so StatusDetails is null whenever no Json
                // topic was compiled.
                if (_jsonStats.Count == 0) return null;

                var topics = new List<object>(_jsonStats.Count);
                foreach (var (topic, stats) in _jsonStats)
                {
                    // The value is read once into a local, and a negative value, which stays -1
                    // until a payload has been decoded, shows as a null encoding.
                    var detected = stats.DetectedEncoding;
                    topics.Add(new
                    {
                        topic,
                        received = Interlocked.Read(ref stats.Received),
                        parseErrors = Interlocked.Read(ref stats.ParseErrors),
                        rejectedKeys = Interlocked.Read(ref stats.RejectedKeys),
                        skippedTicks = Interlocked.Read(ref stats.SkippedTicks),
                        encoding = detected < 0 ? null : ((JsonEncoding)detected).ToString()
                    });
                }

                return new { jsonTopics = topics };
            }
        }
    }

    private static MqttQualityOfServiceLevel MapQos(int qos)
    {
        // Any QoS other than 0 or 2, such as 1 or an out-of-range value like 5, maps to
        // AtLeastOnce.
        return qos switch
        {
            0 => MqttQualityOfServiceLevel.AtMostOnce,
            2 => MqttQualityOfServiceLevel.ExactlyOnce,
            _ => MqttQualityOfServiceLevel.AtLeastOnce
        };
    }

    /// <summary>
    /// A type already carrying Write is kept as written; any other type is resolved through
    /// SignalDirection using the address and data type.
    /// </summary>
    private static string ResolveType(SignalConfig sig)
        => IsWriteType(sig.Type) ? sig.Type : SignalDirection.Resolve(sig.Type, sig.ProtocolAddress, sig.DataType);

    /// <summary>
    /// The Json variant resolves without the signal's ProtocolAddress, through the opaque-address
    /// resolver.
    /// </summary>
    private static string ResolveJsonType(SignalConfig sig)
        => IsWriteType(sig.Type) ? sig.Type : SignalDirection.ResolveOpaqueAddress(sig.Type, sig.DataType);

    // "Write" is this worker's direction word; SignalDirection only keeps types carrying In/Out.
    private static bool IsWriteType(string? type) => type?.Contains("Write", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Json topics resolve types with the Json resolver and every other topic with the
    /// address-based one, so the subscribe decision and the write routing agree with
    /// BuildJsonCodec.
    /// </summary>
    private static string TypeOf(MqttTopicConfig topic, SignalConfig sig)
        => IsJson(topic) ? ResolveJsonType(sig) : ResolveType(sig);

    private static object InitialValue(SignalConfig sig)
    {
        // A DataType of "Bool" or "Float" matches ignoring case and spaces, while the checks on
        // Type are case-sensitive; anything else starts as an int 0.
        var dt = sig.DataType?.Trim() ?? "";
        if (dt.Equals("Bool", StringComparison.OrdinalIgnoreCase) ||
            sig.Type.Contains("Bool"))
        {
            return false;
        }

        if (dt.Equals("Float", StringComparison.OrdinalIgnoreCase) ||
            sig.Type.Contains("Float"))
        {
            return 0.0f;
        }

        return 0;
    }

    /// <summary>
    /// Protocol addresses of every ProcessImage topic. Auto-discovery skips
    /// these so a binary payload cannot leave behind garbage signals.
    /// </summary>
    internal static IReadOnlySet<string> ProcessImageTopics(InterfaceConfig config)
        => config.Topics
            .Where(IsProcessImage)
            .Select(t => t.Topic)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Discovery only turns UTF-8 text into signal candidates. Binary MQTT
    /// payloads are left out on purpose.
    /// </summary>
    internal static DiscoveredSignal? TryCreateDiscoveredSignal(string topic, byte[] payload)
    {
        string current;
        try
        {
            // The strict encoding throws on invalid bytes, and that exception turns the payload
            // into a skipped candidate instead of a signal.
            current = StrictUtf8.GetString(payload);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        // "true" becomes Bool and "42" becomes Int; anything else, including "3.5" and non-numeric
        // text such as "hello", is typed as Float.
        var dataType = "Float";
        if (bool.TryParse(current, out _))
            dataType = "Bool";
        else if (int.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            dataType = "Int";

        // The display name is the last path segment, so "plant/line1/temp" shows as "temp", while
        // the full topic serves as the name, key, browse path and address.
        return new DiscoveredSignal
        {
            Name = topic,
            DisplayName = topic.Split('/').LastOrDefault() ?? topic,
            DataType = dataType,
            Direction = "Read",
            BrowsePath = topic,
            CurrentValue = current,
            SymbolKey = topic,
            ProtocolAddress = topic
        };
    }

    // Rejects invalid UTF-8 instead of replacing it ('\uFFFD'), so binary
    // payloads are never mistaken for text signals.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Subscribes to every topic for a short enumeration window, records the
    /// first payload per topic and infers a data type heuristically
    /// (bool / int / otherwise float). A cancelled wait ends the window early
    /// and returns what was collected so far. Every connection gets its own
    /// random client id so concurrent contexts never collide. ProcessImage
    /// topics are excluded (see <see cref="ProcessImageTopics"/>).
    /// </summary>
    public async Task<List<DiscoveredSignal>> DiscoverAsync(CancellationToken ct)
    {
        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        var brokerUrl = _config.BrokerUrl ?? "mqtt://localhost:1883";
        var uri = new Uri(brokerUrl);

        // Client ids are capped at 30 characters.
        var clientId = ("dalnebex-Connect-Discover-" + Guid.NewGuid()).Substring(0, 30);

        // The prefix above is 26 characters, so cutting at 30 keeps the first four hex characters
        // of the Guid.
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(uri.Host, uri.Port > 0 ? uri.Port : 1883)
            .WithClientId(clientId)
            .Build();

        await client.ConnectAsync(options, ct);

        // Concurrent collections are used because the receive handler may run on client threads
        // while this method waits.
        var discovered = new ConcurrentDictionary<string, DiscoveredSignal>();
        var processImageTopics = ProcessImageTopics(_config);
        var skippedProcessImage = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        var skippedPayload = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        client.ApplicationMessageReceivedAsync += args =>
        {
            var topic = args.ApplicationMessage.Topic;

            // Topics configured as process images are recorded as skipped and never turned into
            // candidates.
            if (processImageTopics.Contains(topic))
            {
                skippedProcessImage.TryAdd(topic, 0);
                return Task.CompletedTask;
            }

            var candidate = TryCreateDiscoveredSignal(topic, args.ApplicationMessage.Payload.ToArray());
            if (candidate == null)
            {
                skippedPayload.TryAdd(topic, 0);
                return Task.CompletedTask;
            }

            // TryAdd keeps the first payload seen per topic; later messages on the same topic do
            // not replace the candidate.
            discovered.TryAdd(topic, candidate);
            return Task.CompletedTask;
        };

        // The wildcard filter at QoS 0 samples every topic the broker delivers to this client.
        await client.SubscribeAsync(
            new MqttClientSubscribeOptionsBuilder().WithTopicFilter("#", MqttQualityOfServiceLevel.AtMostOnce).Build(), ct);

        try
        {
            // The sampling window is ten seconds; cancellation only ends it early, while
            // cancellation during connect or subscribe still throws.
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
        }
        catch (OperationCanceledException)
        {
        }

        // The client is disconnected before the results are read; the using declaration disposes
        // it when the method returns.
        await client.DisconnectAsync();

        // Only the counts of skipped topics are logged, not their names.
        if (!skippedProcessImage.IsEmpty || !skippedPayload.IsEmpty)
        {
            _logger.LogInformation(
                "{Worker}: discovery sampled {ProcessImage} binary process image topics and {Other} non-text payloads; those signals come from def.xml",
                WorkerName, skippedProcessImage.Count, skippedPayload.Count);
        }

        // Returns one candidate per topic that delivered a text payload inside the window.
        return discovered.Values.ToList();
    }

    /// <summary>
    /// Counter fields are public so Interlocked can update them by reference; StatusDetails reads
    /// them with Interlocked.Read so each 64-bit value is read whole.
    /// </summary>
    private sealed class JsonTopicStats
    {
        public long Received;
        public long ParseErrors;
        public long RejectedKeys;
        public long SkippedTicks;
        /// <summary>
        /// Starts at -1, which StatusDetails reports as no encoding detected yet; the field is
        /// volatile because the message handler writes it outside the lock.
        /// </summary>
        public volatile int DetectedEncoding = -1;
    }
}
