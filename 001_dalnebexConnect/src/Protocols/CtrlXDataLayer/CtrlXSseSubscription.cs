using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.CtrlXDataLayer;

/// One owned event subscription: create a NAMED browser that publishes the mapped nodes,
/// then read its SSE stream until cancelled. No retry logic — that is the worker's job.
/// This class only has `http` and `token` handed to it.
public sealed class CtrlXSseSubscription
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _token;
    private readonly ILogger _logger;
    private readonly string _workerName;

    /// The subscription id used for create/stream/delete. Set before each RunAsync.
    public string? NamedId { get; private set; }

    public CtrlXSseSubscription(HttpClient http, string baseUrl, string token, ILogger logger, string workerName)
    {
        // The token is fixed for this instance, so after a 401 a new instance is needed to send a
        // fresh one.
        _http = http; _baseUrl = baseUrl; _token = token; _logger = logger; _workerName = workerName;
    }

    /// Create the named subscription (unless stateless) and stream "nodes" frames to
    /// onUpdate until cancellation or a transport failure. Throws CtrlXAuthExpiredException
    /// on a 401 so the caller can re-login and rebuild.
    public async Task RunAsync(
        CtrlXDataLayerSettings settings,
        string id,
        IReadOnlyList<string> nodes,
        Action<CtrlXSseParser.NodeUpdate> onUpdate,
        CancellationToken ct)
    {
        string url;
        if (settings.UseStatelessSubscription)
        {
            url = CtrlXNodePath.StatelessEventsUrl(_baseUrl, nodes, settings.PublishIntervalMs);
        }
        else
        {
            // NamedId is set only after creation succeeds, so if creation throws, DeleteAsync has
            // nothing to delete.
            await CreateNamedAsync(settings, id, nodes, ct);
            NamedId = id;
            url = CtrlXNodePath.EventsStreamUrl(_baseUrl, id);
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        Authorize(req);

        // ResponseHeadersRead returns as soon as headers arrive; the default would buffer the body
        // of an endless event stream.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // 401 is checked before the generic failure so the caller receives the auth-specific
        // exception.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new CtrlXAuthExpiredException($"ctrlX-DL [{_workerName}] subscribe got 401");
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"ctrlX-DL [{_workerName}] subscribe failed HTTP {(int)resp.StatusCode}");

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // keepaliveIntervalMs + 5 s: if NOTHING (not even a keepalive comment) arrives for
        // that long the link is dead — surface it so the worker reconnects. MUST NOT drop a
        // live idle link.
        var watchdog = TimeSpan.FromMilliseconds(settings.KeepaliveIntervalMs + 5000);

        var block = new List<string>();
        while (!ct.IsCancellationRequested)
        {
            string? line;
            // A fresh linked source per line restarts the watchdog after every line, so it
            // measures silence rather than total stream time. With a keepalive of 10000 ms, 15 s
            // of silence ends the read.
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                readCts.CancelAfter(watchdog);
                // The catch below applies only to watchdog expiry, which becomes a
                // TimeoutException. Cancellation by the caller passes through as
                // OperationCanceledException.
                try
                {
                    line = await reader.ReadLineAsync(readCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        $"ctrlX-DL [{_workerName}] no bytes for {watchdog.TotalSeconds:0.#}s — reconnecting");
                }
            }

            // null = the device closed the stream (and no keepalive masked it).
            if (line is null) throw new Exception($"ctrlX-DL [{_workerName}] event stream closed");

            // A blank line ends one SSE event, and its accumulated lines are parsed as a unit.
            if (line.Length == 0)
            {
                DispatchBlock(block, onUpdate);
                block.Clear();
            }
            else
            {
                block.Add(line);
            }
        }
        // The loop exits only once ct is cancelled, so this always throws and RunAsync never
        // returns normally.
        ct.ThrowIfCancellationRequested();
    }

    private void DispatchBlock(List<string> block, Action<CtrlXSseParser.NodeUpdate> onUpdate)
    {
        var parsed = CtrlXSseParser.ParseBlock(block);
        if (parsed is null) return;
        var evt = parsed.Value;

        switch (evt.Event)
        {
            case "nodes":
            case "keepalive":
            {
                // Only "nodes" frames carry values to deliver.
                var update = CtrlXSseParser.ParseNodeUpdate(evt.Data);
                if (evt.Event == "nodes" && update is not null)
                    onUpdate(update.Value);
                break;
            }
            // Error events are only logged and the stream keeps running. Unknown event names are
            // ignored.
            case "error":
                _logger.LogWarning("ctrlX-DL [{Worker}] error event: {Data}",
                    _workerName, Truncate(evt.Data));
                break;
        }
    }

    // ------------------------------------------------------------------ helpers

    private async Task CreateNamedAsync(CtrlXDataLayerSettings settings, string id, IReadOnlyList<string> nodes, CancellationToken ct)
    {
        var body = CtrlXSubscriptionBody.Serialize(settings, id, nodes);
        using var req = new HttpRequestMessage(HttpMethod.Post, CtrlXNodePath.EventsCreateUrl(_baseUrl))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        Authorize(req);

        using var resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new CtrlXAuthExpiredException($"ctrlX-DL [{_workerName}] create-subscription got 401");
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw new Exception($"ctrlX-DL [{_workerName}] create-subscription failed HTTP {(int)resp.StatusCode}: {Truncate(text)}");
        }
    }

    /// Best-effort delete of the named subscription (stateless sets never create one).
    /// Never throws — callers delete in finally blocks.
    public async Task DeleteAsync(CancellationToken ct)
    {
        // Empty when this instance has not created a named subscription.
        if (string.IsNullOrEmpty(NamedId)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, CtrlXNodePath.EventsStreamUrl(_baseUrl, NamedId));
            Authorize(req);
            using var resp = await _http.SendAsync(req, ct);
        }
        catch
        {
            // Best effort — failures are ignored.
        }
    }

    private void Authorize(HttpRequestMessage req)
    {
        // An empty token sends no Authorization header.
        if (!string.IsNullOrEmpty(_token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    /// <summary>
    /// A 500-character string becomes its first 200 characters plus "...".
    /// </summary>
    private static string Truncate(string s) => s.Length <= 200 ? s : s[..200] + "...";
}

/// Body construction for the create-subscription request. Built with JsonObject so quoted
/// names get full JSON escaping.
public static class CtrlXSubscriptionBody
{
    /// Subscription id for one chunk of a watch set: interface id, generation counter and
    /// chunk index.
    public static string SubscriptionId(string interfaceId, int generation, int chunkIndex)
        => $"{interfaceId}_{generation}_{chunkIndex}";

    /// Build the create-subscription body for one client-side chunk.
    public static JsonObject Build(CtrlXDataLayerSettings settings, string id, IEnumerable<string> nodes)
    {
        var browser = new JsonObject
        {
            ["id"] = id,
            ["publishIntervalMs"] = settings.PublishIntervalMs,
            ["keepaliveIntervalMs"] = settings.KeepaliveIntervalMs,
            ["errorIntervalMs"] = settings.ErrorIntervalMs,
        };

        var entries = new JsonArray();
        // Sampling and queue rules are omitted when their setting is 0 or below; TriggerType is
        // always sent.
        if (settings.SamplingIntervalUs > 0)
            entries.Add(new JsonObject { ["ruleType"] = "SamplingInterval", ["rule"] = new JsonObject { ["samplingInterval"] = settings.SamplingIntervalUs } });
        if (settings.QueueSize > 0)
            entries.Add(new JsonObject { ["ruleType"] = "MonitoringQueue", ["rule"] = new JsonObject { ["queueSize"] = settings.QueueSize, ["queueBehaviour"] = settings.QueueBehaviour.ToString() } });
        // Enum values go out as their member names via ToString().
        entries.Add(new JsonObject { ["ruleType"] = "TriggerType", ["rule"] = new JsonObject { ["dataChange"] = settings.ValueChange.ToString(), ["indexRange"] = false, ["digitalFilter"] = false } });
        browser["properties"] = entries;

        var nodeArray = new JsonArray();
        foreach (var n in nodes) nodeArray.Add(n);

        return new JsonObject
        {
            ["browser"] = browser,
            ["readValues"] = nodeArray,
        };
    }

    public static string Serialize(CtrlXDataLayerSettings settings, string id, IEnumerable<string> nodes)
        => Build(settings, id, nodes).ToJsonString();

    /// Chunk a node list by maxNodes so a large node set is read as several chunk
    /// subscriptions.
    public static List<List<string>> Chunk(IReadOnlyList<string> nodes, int maxNodes)
    {
        // Without this check, maxNodes of 0 would leave i unchanged and loop forever.
        if (maxNodes <= 0) throw new ArgumentOutOfRangeException(nameof(maxNodes), "must be > 0");
        var chunks = new List<List<string>>();
        // With 5 nodes and maxNodes 2 this gives chunks of 2, 2 and 1. An empty list yields no
        // chunks.
        for (var i = 0; i < nodes.Count; i += maxNodes)
            chunks.Add(nodes.Skip(i).Take(maxNodes).ToList());
        return chunks;
    }
}
