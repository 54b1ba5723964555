// Stand-in for the vendor portal's public news channel (GET {portal}/api/v1/services/connect/news). It serves the
// items published to it, as contract 1: only those valid now (validFrom passed, validTo absent or still ahead),
// most recently updated first, timestamps in UTC.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Stubs.Servers.PortalNews;

public sealed class PortalNewsStandIn : PortalHost
{
    private readonly List<(string Id, string Title, string Body, string? Link, DateTimeOffset ValidFrom, DateTimeOffset? ValidTo, DateTimeOffset UpdatedAt)> items = new();

    public static async Task<PortalNewsStandIn> StartAsync()
    {
        var portal = new PortalNewsStandIn();
        await portal.StartCoreAsync();
        return portal;
    }

    /// <summary>Publishes (or replaces, by id) a news item.</summary>
    public void Publish(string id, string title, string body, string? link, DateTimeOffset validFrom, DateTimeOffset? validTo = null)
    {
        lock (items)
        {
            items.RemoveAll(item => item.Id == id);
            items.Add((id, title, body, link, validFrom, validTo, DateTimeOffset.UtcNow));
        }
    }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/api/v1/services/connect/news", () =>
        {
            var now = DateTimeOffset.UtcNow;
            lock (items)
                return Results.Json(new
                {
                    contract = 1,
                    items = items.Where(item => item.ValidFrom <= now && (item.ValidTo is null || item.ValidTo > now))
                        .OrderByDescending(item => item.UpdatedAt)
                        .Select(item => new
                        {
                            id = item.Id, title = item.Title, body = item.Body, link = item.Link,
                            validFrom = Utc(item.ValidFrom), validTo = item.ValidTo is { } to ? Utc(to) : null, updatedAt = Utc(item.UpdatedAt),
                        }).ToArray(),
                });
        });
    }

    private static string Utc(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
