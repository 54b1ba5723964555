// Stand-in for the CADLive plugin's JSON-lines control API (TCP, token in %LOCALAPPDATA%/CADLive/.dalnebex/{port}.tok):
// one open design of box bodies in one root occurrence that the test edits; cad.open, cad.read (structure and
// body manifests with SHA-256 and size) and cad.bodies (the bodies' ASCII STL, computed from each box) answer from it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using dalnebex.Stubs.Servers.SolidCraft;

namespace dalnebex.Stubs.Servers.CadLive;

/// <summary>A CAD program with the CADLive plugin and one open design.</summary>
public sealed class CadLivePluginServer : JsonLinesPeer
{
    /// <summary>
    /// Builds every answer from Bodies and _revision at the time it is asked. cad.read hashes the
    /// same STL bytes that cad.bodies sends as base64, so a manifest's sha256 and bytes match the
    /// data served for that body. Edit applies the test's change and raises the revision under
    /// Gate, and cad.bodies skips any asked id that matches no "body-" plus name. The token file,
    /// named after the port, is written in the constructor and deleted on Dispose.
    /// </summary>
    private readonly string _tokenFile;
    private long _revision = 1;

    public CadLivePluginServer(string source, string designId, string name, params BoxBody[] bodies) : base(Guid.NewGuid().ToString("N"))
    {
        Source = source;
        DesignId = designId;
        Name = name;
        Bodies.AddRange(bodies);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "CADLive", ".dalnebex");
        Directory.CreateDirectory(folder);
        _tokenFile = Path.Combine(folder, Port.ToString(CultureInfo.InvariantCulture) + ".tok");
        File.WriteAllText(_tokenFile, Token + "\n");
    }

    public string Source { get; }
    public string DesignId { get; }
    public string Name { get; }
    public List<BoxBody> Bodies { get; } = new();
    public long Revision { get { lock (Gate) return _revision; } }

    /// <summary>Edits the design: one revision.</summary>
    public void Edit(Action<List<BoxBody>> edit)
    {
        lock (Gate)
        {
            edit(Bodies);
            _revision++;
        }
    }

    private JsonObject Design() => new() { ["designId"] = DesignId, ["name"] = Name, ["path"] = null, ["revision"] = _revision };

    private static string BodyId(BoxBody body) => "body-" + body.Name;

    protected override JsonNode Answer(string method, JsonObject parameters)
    {
        switch (method)
        {
            case "cad.open":
                return new JsonObject { ["apiVersion"] = 1, ["source"] = Source, ["design"] = Design() };
            case "cad.read":
                if ((string?)parameters["designId"] != DesignId) throw new PeerError("invalid-argument", "unknown design");
                var identity = new JsonArray(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
                return new JsonObject
                {
                    ["design"] = Design(),
                    ["occurrences"] = new JsonArray(new JsonObject
                        { ["occurrenceId"] = "root", ["name"] = Name, ["parentOccurrenceId"] = null, ["globalTransform"] = identity }),
                    ["bodies"] = new JsonArray(Bodies.Select(b => (JsonNode)new JsonObject
                        { ["bodyId"] = BodyId(b), ["name"] = b.Name, ["occurrenceId"] = "root" }).ToArray()),
                    ["joints"] = new JsonArray(),
                    ["manifests"] = new JsonArray(Bodies.Select(b =>
                    {
                        var data = Stl(b);
                        return (JsonNode)new JsonObject
                        {
                            ["bodyId"] = BodyId(b), ["sha256"] = Convert.ToHexString(SHA256.HashData(data)),
                            ["format"] = "stl", ["bytes"] = data.Length,
                        };
                    }).ToArray()),
                };
            case "cad.bodies":
                var ids = (parameters["bodyIds"] as JsonArray ?? new JsonArray()).Select(n => (string?)n).ToHashSet();
                return new JsonObject
                {
                    ["bodies"] = new JsonArray(Bodies.Where(b => ids.Contains(BodyId(b))).Select(b => (JsonNode)new JsonObject
                        { ["bodyId"] = BodyId(b), ["data"] = Convert.ToBase64String(Stl(b)) }).ToArray()),
                };
            default:
                throw new PeerError("invalid-argument", "unknown method " + method);
        }
    }

    /// <summary>The box as ASCII STL.</summary>
    public static byte[] Stl(BoxBody body)
    {
        var (v, triangles) = body.Mesh();
        var text = new StringBuilder("solid " + body.Name + "\n");
        foreach (var t in triangles)
        {
            text.Append(" facet normal 0 0 0\n  outer loop\n");
            foreach (var i in t) text.Append(CultureInfo.InvariantCulture, $"   vertex {v[i][0]} {v[i][1]} {v[i][2]}\n");
            text.Append("  endloop\n endfacet\n");
        }
        return Encoding.ASCII.GetBytes(text.Append("endsolid\n").ToString());
    }

    public override void Dispose()
    {
        base.Dispose();
        try { File.Delete(_tokenFile); } catch (IOException) { }
    }
}
