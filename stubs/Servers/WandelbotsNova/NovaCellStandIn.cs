// Stand-in for a Wandelbots NOVA instance (cell API v2), as the wandelbots-nova worker (WandelbotsNovaWorker through
// NovaClient) talks to it, under /api/v2/cells/{cell}/: GET motion-groups, GET controllers/{controller}/ios (the I/O
// descriptions), PUT controllers/{controller}/ios (io_values writes into the I/O image, checked against each I/O's
// value type), POST wandelscript/execute (runs the program and answers its final state when it ends) and
// POST wandelscript/stop, plus the WebSockets motion-groups/{group}/state-stream (joint positions every
// response_rate ms) and controllers/{controller}/ios?ios=… (the named I/O values at once, then on change).
// The program runner understands a few statements, one a line: wait(MS), move_joints(RAD, …) (sets the joints),
// set_io("NAME", VALUE) and fail("TEXT"). A Bearer token is required when Token is set. Kestrel on 127.0.0.1, free port.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dalnebex.Stubs.Servers.WandelbotsNova;

public sealed class NovaCellStandIn : IAsyncDisposable
{
    private sealed class Io(string direction, string valueType, object value)
    {
        public string Direction { get; } = direction;
        public string ValueType { get; } = valueType;
        public object Value { get; set; } = value;
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Io> ios = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<WebSocket, byte> sockets = new();
    private readonly ConcurrentQueue<string> requests = new();
    private double[] joints;
    private long version;
    private CancellationTokenSource? programStop;
    private WebApplication? app;
    private int executions, stops, ioWrites;

    public NovaCellStandIn(string cell, string motionGroup, string controller, params double[] jointsRad)
    {
        Cell = cell;
        MotionGroup = motionGroup;
        Controller = controller;
        joints = (double[])jointsRad.Clone();
    }

    public string Cell { get; }
    public string MotionGroup { get; }
    public string Controller { get; }
    public string? Token { get; set; }
    public int Port { get; private set; }
    public int Executions => Volatile.Read(ref executions);
    public int Stops => Volatile.Read(ref stops);
    public int IoWrites => Volatile.Read(ref ioWrites);
    public bool ProgramRunning { get { lock (gate) return programStop != null; } }
    /// <summary>"METHOD path" of every request that reached the cell, as the server decoded it.</summary>
    public IReadOnlyList<string> Requests => requests.ToArray();
    public string? LastCode { get; private set; }

    /// <summary>Declares an I/O: direction Input/Output, value type BOOL/INTEGER/FLOAT.</summary>
    public void DefineIo(string name, string direction, string valueType, object value)
    {
        lock (gate) { ios[name] = new Io(direction, valueType, value); version++; }
    }

    public object? GetIo(string name) { lock (gate) return ios.TryGetValue(name, out var io) ? io.Value : null; }

    public void SetIo(string name, object value) { lock (gate) { ios[name].Value = value; version++; } }

    public void SetJoints(params double[] rad) { lock (gate) joints = (double[])rad.Clone(); }

    public async Task StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        app = builder.Build();
        app.UseWebSockets();
        app.Map("/api/v2/cells/{cell}/{**rest}", ServeAsync);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    /// <summary>The instance goes away: streams are cut and the server stops.</summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate) programStop?.Cancel();
        foreach (var socket in sockets.Keys) socket.Abort();
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    private async Task ServeAsync(HttpContext http)
    {
        var cell = (string)http.Request.RouteValues["cell"]!;
        var rest = (string?)http.Request.RouteValues["rest"] ?? "";
        requests.Enqueue(http.Request.Method + " " + cell + "/" + rest);
        if (Token != null && http.Request.Headers.Authorization.ToString() != "Bearer " + Token)
        {
            await Problem(http, 401, "Unauthorized", "a valid bearer token is required");
            return;
        }
        if (cell != Cell)
        {
            await Problem(http, 404, "Not Found", $"cell '{cell}' does not exist");
            return;
        }
        var method = http.Request.Method;
        var controllerIos = $"controllers/{Controller}/ios";
        // The motion-group listing is fixed: one group with a hard-coded name and model, whatever
        // the cell's configuration.
        if (method == "GET" && rest == "motion-groups" && !http.WebSockets.IsWebSocketRequest)
            await Json(http, new JsonObject
            {
                ["motion_groups"] = new JsonArray(new JsonObject
                {
                    ["motion_group"] = MotionGroup, ["controller"] = Controller, ["name"] = "Robot", ["model"] = "UniversalRobots_UR5e",
                }),
            });
        else if (rest == $"motion-groups/{MotionGroup}/state-stream" && http.WebSockets.IsWebSocketRequest)
            await StateStreamAsync(http);
        else if (rest == controllerIos && http.WebSockets.IsWebSocketRequest)
            await IoStreamAsync(http);
        else if (method == "GET" && rest == controllerIos)
        {
            var list = new JsonArray();
            lock (gate)
                foreach (var (name, io) in ios)
                    list.Add(new JsonObject { ["io"] = name, ["name"] = name.Replace('_', ' '), ["direction"] = io.Direction, ["value_type"] = io.ValueType });
            await Json(http, new JsonObject { ["io_descriptions"] = list });
        }
        else if (method == "PUT" && rest == controllerIos)
            await WriteIosAsync(http);
        else if (method == "POST" && rest == "wandelscript/execute")
            await ExecuteAsync(http);
        else if (method == "POST" && rest == "wandelscript/stop")
        {
            Interlocked.Increment(ref stops);
            lock (gate) programStop?.Cancel();
            await Json(http, new JsonObject());
        }
        else await Problem(http, 404, "Not Found", $"{method} {rest} is not a cell resource");
    }

    private async Task WriteIosAsync(HttpContext http)
    {
        JsonArray values;
        try { values = (await JsonNode.ParseAsync(http.Request.Body))!.AsArray(); }
        catch (Exception) { await Problem(http, 400, "Bad Request", "body is no io_values list"); return; }
        (int Status, string Title, string Detail)? error = null;
        lock (gate)
        {
            var staged = new List<(Io Io, object Value)>();
            foreach (var entry in values)
            {
                var name = (string?)entry?["io"];
                if (name == null || !ios.TryGetValue(name, out var io)) { error = (404, "Not Found", $"io '{name}' does not exist"); break; }
                object? value = io.ValueType switch
                {
                    "BOOL" => entry!["boolean_value"] is JsonValue b && b.TryGetValue(out bool bv) ? bv : null,
                    "INTEGER" => entry!["integer_value"] is JsonValue i && i.TryGetValue(out long iv) ? iv : null,
                    _ => entry!["floating_value"] is JsonValue f && f.TryGetValue(out double fv) ? fv : null,
                };
                if (value == null) { error = (400, "Bad Request", $"io '{name}' takes a {io.ValueType} value"); break; }
                staged.Add((io, value));
            }
            if (error == null)
            {
                foreach (var (io, value) in staged) io.Value = value;
                version++;
            }
        }
        if (error is var (status, title, detail)) { await Problem(http, status, title, detail); return; }
        Interlocked.Increment(ref ioWrites);
        await Json(http, new JsonObject());
    }

    private async Task ExecuteAsync(HttpContext http)
    {
        var code = (string?)(await JsonNode.ParseAsync(http.Request.Body))?["code"] ?? "";
        var stop = new CancellationTokenSource();
        bool busy;
        lock (gate)
        {
            busy = programStop != null;
            if (!busy) { programStop = stop; LastCode = code; }
        }
        if (busy) { stop.Dispose(); await Problem(http, 400, "Bad Request", "a program is already running"); return; }
        Interlocked.Increment(ref executions);
        string state = "completed";
        try
        {
            foreach (var raw in code.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // Only single-call lines of the shape name(args) are run, not full Wandelscript;
                // any other line shape, and any statement name outside the handled cases, ends the
                // run with the state failed.
                var m = Regex.Match(line, @"^(\w+)\((.*)\)$");
                if (!m.Success) { state = "failed"; break; }
                var args = m.Groups[2].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                switch (m.Groups[1].Value)
                {
                    case "wait":
                        await Task.Delay(int.Parse(args[0], CultureInfo.InvariantCulture), stop.Token);
                        break;
                    case "move_joints":
                        SetJoints(args.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray());
                        break;
                    case "set_io":
                    {
                        var name = args[0].Trim('"');
                        lock (gate)
                        {
                            var io = ios[name];
                            io.Value = io.ValueType switch
                            {
                                "BOOL" => bool.Parse(args[1]),
                                "INTEGER" => long.Parse(args[1], CultureInfo.InvariantCulture),
                                _ => double.Parse(args[1], CultureInfo.InvariantCulture),
                            };
                            version++;
                        }
                        break;
                    }
                    default:
                        state = "failed";
                        break;
                }
                if (state != "completed") break;
            }
        }
        catch (OperationCanceledException) { state = "stopped"; }
        finally
        {
            lock (gate) programStop = null;
            stop.Dispose();
        }
        if (http.RequestAborted.IsCancellationRequested) return;
        await Json(http, new JsonObject { ["state"] = state });
    }

    private async Task StateStreamAsync(HttpContext http)
    {
        int rate = int.TryParse(http.Request.Query["response_rate"], out var r) ? Math.Max(1, r) : 20;
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        sockets[ws] = 0;
        try
        {
            while (ws.State == WebSocketState.Open && !http.RequestAborted.IsCancellationRequested)
            {
                double[] now;
                lock (gate) now = (double[])joints.Clone();
                var message = new JsonObject
                {
                    ["result"] = new JsonObject
                    {
                        ["state"] = new JsonObject
                        {
                            ["motion_group"] = MotionGroup,
                            ["joint_position"] = new JsonObject { ["joints"] = new JsonArray(now.Select(j => (JsonNode)j).ToArray()) },
                        },
                    },
                };
                await SendAsync(ws, message, http.RequestAborted);
                await Task.Delay(rate, http.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        finally { sockets.TryRemove(ws, out _); }
    }

    private async Task IoStreamAsync(HttpContext http)
    {
        var names = http.Request.Query["ios"].Select(n => n!).ToArray();
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        sockets[ws] = 0;
        var sent = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            long seen = -1;
            while (ws.State == WebSocketState.Open && !http.RequestAborted.IsCancellationRequested)
            {
                var changed = new JsonArray();
                lock (gate)
                {
                    if (version != seen)
                    {
                        seen = version;
                        foreach (var name in names)
                        {
                            if (!ios.TryGetValue(name, out var io)) continue;
                            var text = Convert.ToString(io.Value, CultureInfo.InvariantCulture)!;
                            if (sent.TryGetValue(name, out var last) && last == text) continue;
                            sent[name] = text;
                            var entry = new JsonObject { ["io"] = name };
                            switch (io.ValueType)
                            {
                                case "BOOL": entry["boolean_value"] = Convert.ToBoolean(io.Value); break;
                                case "INTEGER": entry["integer_value"] = Convert.ToInt64(io.Value); break;
                                default: entry["floating_value"] = Convert.ToDouble(io.Value, CultureInfo.InvariantCulture); break;
                            }
                            changed.Add(entry);
                        }
                    }
                }
                if (changed.Count > 0)
                    await SendAsync(ws, new JsonObject { ["result"] = new JsonObject { ["io_values"] = changed } }, http.RequestAborted);
                await Task.Delay(10, http.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException) { }
        finally { sockets.TryRemove(ws, out _); }
    }

    private static Task SendAsync(WebSocket ws, JsonNode message, CancellationToken ct)
        => ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);

    private static async Task Json(HttpContext http, JsonNode body)
    {
        http.Response.ContentType = "application/json";
        await http.Response.WriteAsync(body.ToJsonString());
    }

    private static async Task Problem(HttpContext http, int status, string title, string detail)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/problem+json";
        await http.Response.WriteAsync(new JsonObject { ["title"] = title, ["detail"] = detail, ["status"] = status }.ToJsonString());
    }
}
