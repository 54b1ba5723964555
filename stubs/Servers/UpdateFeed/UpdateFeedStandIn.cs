// Stand-in for the update feed: GET {base}{channel}/manifest.json answers the manifest a test published for that
// channel (404 when none), GET/HEAD {base}files/{name} the package bytes the test handed it, with Content-Length.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.UpdateFeed;

public sealed class UpdateFeedStandIn : PortalHost
{
    private readonly ConcurrentDictionary<string, string> manifests = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte[]> files = new(StringComparer.Ordinal);

    public static async Task<UpdateFeedStandIn> StartAsync()
    {
        var feed = new UpdateFeedStandIn();
        await feed.StartCoreAsync();
        return feed;
    }

    /// <summary>Publishes a channel's manifest text as given.</summary>
    public void PublishManifest(string channel, string json) => manifests[channel] = json;

    /// <summary>Serves a package file; returns its URL.</summary>
    public string AddFile(string name, byte[] content)
    {
        files[name] = content;
        return new Uri(BaseUri, "files/" + Uri.EscapeDataString(name)).AbsoluteUri;
    }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/{channel}/manifest.json", (string channel) =>
            manifests.TryGetValue(channel, out var json) ? Results.Text(json, "application/json") : Results.NotFound());
        app.MapMethods("/files/{name}", ["GET", "HEAD"], (HttpContext context, string name) =>
        {
            if (!files.TryGetValue(name, out var content)) return Results.NotFound();
            if (HttpMethods.IsHead(context.Request.Method))
            {
                context.Response.ContentLength = content.Length;
                context.Response.ContentType = "application/octet-stream";
                return Results.Empty;
            }
            return Results.Bytes(content, "application/octet-stream");
        });
    }
}
