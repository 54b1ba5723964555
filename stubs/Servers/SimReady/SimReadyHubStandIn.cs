// Stand-in for the remote SimReady repository (the Hugging Face dataset hub): the recursive file listing
// GET /api/datasets/{owner}/{name}/tree/{commit}?recursive=true and the file download
// GET /datasets/{owner}/{name}/resolve/{commit}/{path}, answered from the files the test publishes per dataset and commit.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.SimReady;

public sealed class SimReadyHubStandIn : PortalHost
{
    private readonly Dictionary<(string Dataset, string Commit), Dictionary<string, byte[]>> files = new();
    private TaskCompletionSource held = Released();

    public static async Task<SimReadyHubStandIn> StartAsync()
    {
        var hub = new SimReadyHubStandIn();
        await hub.StartCoreAsync();
        return hub;
    }

    /// <summary>Publishes (or replaces) one file of <paramref name="dataset"/> (owner/name) at <paramref name="commit"/>.</summary>
    public void Publish(string dataset, string commit, string path, byte[] content)
    {
        lock (files)
        {
            if (!files.TryGetValue((dataset, commit), out var tree)) files[(dataset, commit)] = tree = new();
            tree[path] = content;
        }
    }

    /// <summary>Downloads wait from now until <see cref="Release"/> (or until the caller gives up).</summary>
    public void Hold() { lock (files) if (held.Task.IsCompleted) held = new(TaskCreationOptions.RunContinuationsAsynchronously); }

    public void Release() { lock (files) held.TrySetResult(); }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/api/datasets/{owner}/{name}/tree/{commit}", (string owner, string name, string commit, bool? recursive) =>
        {
            lock (files)
            {
                if (!files.TryGetValue(($"{owner}/{name}", commit), out var tree))
                    return Results.Json(new { error = "Revision Not Found" }, statusCode: 404);
                // Directories and files, as the hub lists them recursively; only the top level otherwise.
                var paths = tree.Keys.Where(p => recursive == true || !p.Contains('/')).ToList();
                var dirs = paths.SelectMany(p => Parents(p)).Distinct().Select(d => (object)new { type = "directory", path = d, oid = "", size = 0 });
                var list = paths.OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => (object)new { type = "file", path = p, oid = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(tree[p])).ToLowerInvariant(), size = tree[p].Length });
                return Results.Json(dirs.Concat(list).ToArray());
            }
        });
        app.MapGet("/datasets/{owner}/{name}/resolve/{commit}/{**path}", async (string owner, string name, string commit, string path, HttpContext http) =>
        {
            Task gate;
            byte[]? content = null;
            lock (files)
            {
                gate = held.Task;
                if (files.TryGetValue(($"{owner}/{name}", commit), out var tree)) tree.TryGetValue(path, out content);
            }
            await gate.WaitAsync(http.RequestAborted);
            return content is null
                ? Results.Text("Entry not found", statusCode: 404)
                : Results.Bytes(content, path.EndsWith(".png", StringComparison.Ordinal) ? "image/png" : "application/octet-stream");
        });
    }

    private static IEnumerable<string> Parents(string path)
    {
        for (var i = path.IndexOf('/'); i > 0; i = path.IndexOf('/', i + 1)) yield return path[..i];
    }

    private static TaskCompletionSource Released()
    {
        var done = new TaskCompletionSource();
        done.SetResult();
        return done;
    }
}
