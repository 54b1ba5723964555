// Stand-in for the SolidCraft desktop application's local control channel (JSON lines over TCP on the control port,
// login token announced in %LOCALAPPDATA%/SolidCraft/control/{port}.json): one open design of box bodies that the
// test edits; inspect, status, bridge.components, read.joints, export.3mf (a real 3MF of the box) and the metadata
// commands are computed from that design, and every edit or metadata write moves the document revision.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Stubs.Servers.SolidCraft;

/// <summary>A running SolidCraft with one open design.</summary>
public sealed class SolidCraftControlServer : JsonLinesPeer
{
    private readonly string _tokenFile;
    private readonly JsonObject _metadata = new();
    private long _revision = 1;
    private int _nextFeature;

    public SolidCraftControlServer(string name, string? path, params BoxBody[] bodies) : base(Guid.NewGuid().ToString("N"))
    {
        Name = name;
        Path = path;
        foreach (var body in bodies) Bodies.Add((++_nextFeature, body));
        // SolidCraft announces its control port and login token in the control folder.
        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "SolidCraft", "control");
        Directory.CreateDirectory(folder);
        _tokenFile = System.IO.Path.Combine(folder, Port.ToString(CultureInfo.InvariantCulture) + ".json");
        File.WriteAllText(_tokenFile, new JsonObject { ["token"] = Token, ["pid"] = Environment.ProcessId }.ToJsonString());
    }

    public string Name { get; }
    public string? Path { get; }
    public string DocumentId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>The bodies with their feature number (the feature that made the body).</summary>
    public List<(int Feature, BoxBody Body)> Bodies { get; } = new();

    public long Revision { get { lock (Gate) return _revision; } }

    /// <summary>The io.dalnebex identity element the gateway wrote, or null.</summary>
    public JsonNode? Metadata(string key) { lock (Gate) return _metadata[key]?.DeepClone(); }

    /// <summary>Edits the design (as the user would in SolidCraft): one undo step, one revision.</summary>
    public void Edit(Action<List<(int Feature, BoxBody Body)>> edit)
    {
        lock (Gate)
        {
            edit(Bodies);
            _revision++;
        }
    }

    /// <summary>Adds a body made by a new feature.</summary>
    public void AddBody(BoxBody body) => Edit(list => list.Add((++_nextFeature, body)));

    protected override JsonNode Answer(string method, JsonObject parameters)
    {
        switch (method)
        {
            case "inspect":
                return new JsonObject
                {
                    ["name"] = Name, ["path"] = Path, ["revision"] = _revision, ["redo"] = 0,
                    ["bodies"] = new JsonArray(Bodies.Select(b => (JsonNode)new JsonObject
                        { ["name"] = b.Body.Name, ["feature"] = b.Feature }).ToArray()),
                    ["sw"] = _metadata.DeepClone(),
                };
            case "status":
                return new JsonObject { ["documentId"] = DocumentId, ["revision"] = _revision };
            case "bridge.components":
                return new JsonObject
                {
                    ["component"] = new JsonArray(new JsonObject
                    {
                        ["Id"] = 0, ["name"] = Name,
                        ["bodies"] = new JsonArray(Bodies.Select(b => (JsonNode)JsonValue.Create(b.Body.Name)).ToArray()),
                        ["occurrences"] = new JsonArray(),
                    }),
                };
            case "read.joints":
                return new JsonObject { ["joint"] = new JsonArray(), ["rejected"] = new JsonArray(), ["ignored"] = new JsonArray() };
            case "export.3mf":
                var wanted = (string?)parameters["uuid"];
                var body = Bodies.FirstOrDefault(b => b.Body.Name == wanted).Body
                           ?? throw new PeerError("not-found", "no body " + wanted);
                return new JsonObject { ["data"] = Convert.ToBase64String(ThreeMf(body)) };
            case "metadata.set":
                _metadata[(string)parameters["key"]!] = parameters["value"]?.DeepClone();
                _revision++;
                return new JsonObject { ["revision"] = _revision };
            case "metadata.remove":
                _metadata.Remove((string)parameters["key"]!);
                _revision++;
                return new JsonObject { ["revision"] = _revision };
            default:
                throw new PeerError("unknown-method", "unknown method " + method);
        }
    }

    /// <summary>A 3MF package whose model holds the body's box mesh.</summary>
    public static byte[] ThreeMf(BoxBody body)
    {
        var (vertices, triangles) = body.Mesh();
        var model = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<model unit=\"millimeter\" "
            + "xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><object id=\"1\" type=\"model\"><mesh><vertices>");
        foreach (var v in vertices)
            model.Append(CultureInfo.InvariantCulture, $"<vertex x=\"{v[0]}\" y=\"{v[1]}\" z=\"{v[2]}\"/>");
        model.Append("</vertices><triangles>");
        foreach (var t in triangles)
            model.Append(CultureInfo.InvariantCulture, $"<triangle v1=\"{t[0]}\" v2=\"{t[1]}\" v3=\"{t[2]}\"/>");
        model.Append("</triangles></mesh></object></resources><build><item objectid=\"1\"/></build></model>");
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            // Entries carry a fixed time, so the same box always exports the same bytes.
            ZipArchiveEntry Entry(string name)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                return entry;
            }
            using (var writer = new StreamWriter(Entry("[Content_Types].xml").Open()))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                             + "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
            using (var writer = new StreamWriter(Entry("3D/3dmodel.model").Open()))
                writer.Write(model.ToString());
        }
        return buffer.ToArray();
    }

    public override void Dispose()
    {
        base.Dispose();
        try { File.Delete(_tokenFile); } catch (IOException) { }
    }
}
