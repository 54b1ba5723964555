// Shared loop of the CAD program stand-ins (SolidCraft control server, CADLive plugin): a loopback TCP listener that
// reads newline-delimited JSON requests {id, method, token, params} and answers {id, result} or {id, error}.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace dalnebex.Stubs.Servers.SolidCraft;

/// <summary>A JSON-lines request/answer server on 127.0.0.1 and a free port; the subclass computes each answer.</summary>
public abstract class JsonLinesPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<string> _methods = new();

    protected JsonLinesPeer(string token)
    {
        Token = token;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Token { get; }
    protected object Gate { get; } = new();

    /// <summary>Every method received, in order.</summary>
    public IReadOnlyList<string> Methods { get { lock (_methods) return _methods.ToList(); } }

    /// <summary>The answer's result; throw <see cref="PeerError"/> to answer with an error.</summary>
    protected abstract JsonNode Answer(string method, JsonObject parameters);

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using (tcp)
        {
            var stream = tcp.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            try
            {
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    var request = JsonNode.Parse(line)!.AsObject();
                    var method = (string?)request["method"] ?? "";
                    lock (_methods) _methods.Add(method);
                    var answer = new JsonObject { ["id"] = request["id"]?.DeepClone() };
                    try
                    {
                        if ((string?)request["token"] != Token) throw new PeerError("unauthorized", "wrong token");
                        lock (Gate) answer["result"] = Answer(method, request["params"] as JsonObject ?? new JsonObject());
                    }
                    catch (PeerError e)
                    {
                        answer["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message };
                    }
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"), _stop.Token);
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    public virtual void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

/// <summary>An error answer {code, message}.</summary>
public sealed class PeerError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>A box body of a design: name, size and position of its lower corner (mm).</summary>
public sealed class BoxBody(string name, double[] size, double[] position)
{
    public string Name { get; set; } = name;
    public double[] Size { get; set; } = size;
    public double[] Position { get; set; } = position;

    /// <summary>The 8 corners and 12 triangles of the box.</summary>
    public (double[][] Vertices, int[][] Triangles) Mesh()
    {
        var v = new double[8][];
        for (var i = 0; i < 8; i++)
            v[i] = new[] { Position[0] + ((i & 1) != 0 ? Size[0] : 0), Position[1] + ((i & 2) != 0 ? Size[1] : 0),
                Position[2] + ((i & 4) != 0 ? Size[2] : 0) };
        int[][] t =
        {
            new[] { 0, 2, 1 }, new[] { 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 5, 7, 6 }, new[] { 0, 1, 4 }, new[] { 1, 5, 4 },
            new[] { 2, 6, 3 }, new[] { 3, 6, 7 }, new[] { 0, 4, 2 }, new[] { 2, 4, 6 }, new[] { 1, 3, 5 }, new[] { 3, 7, 5 },
        };
        return (v, t);
    }
}
