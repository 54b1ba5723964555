// Hosting for the portal stand-ins: a small ASP.NET Core server on 127.0.0.1 and a free port.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dalnebex.Stubs.Servers;

/// <summary>A started stand-in: its base address and the requests it received (path and body).</summary>
public abstract class PortalHost : IAsyncDisposable
{
    private WebApplication? app;
    private readonly List<(string Path, string Body)> requests = new();

    public Uri BaseUri { get; private set; } = null!;

    public IReadOnlyList<(string Path, string Body)> Requests
    {
        get { lock (requests) return requests.ToArray(); }
    }

    protected abstract void Map(WebApplication app);

    protected async Task StartCoreAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        app = builder.Build();
        app.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted);
            context.Request.Body.Position = 0;
            lock (requests) requests.Add((context.Request.Path + context.Request.QueryString, body));
            await next(context);
        });
        Map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseUri = new Uri(address.TrimEnd('/') + "/");
    }

    public async ValueTask DisposeAsync()
    {
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }
}
