using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>Host tests set process-wide folder variables, so they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GatewayCollection
{
    public const string Name = "gateway";
}

/// <summary>
/// The gateway as <c>Program</c> composes it, on a free loopback port, with its configuration, data and
/// licence folders in a fresh temporary folder.
/// </summary>
internal sealed class GatewayHost : IAsyncDisposable
{
    private GatewayHost(string root, WebApplication app, HttpClient client)
    {
        Root = root;
        App = app;
        Client = client;
    }

    public string Root { get; }
    public WebApplication App { get; }
    public HttpClient Client { get; }
    public string ConfigPath => Path.Combine(Root, "config", "connect-config.json");

    public T Service<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <param name="extraArgs">More command-line arguments, e.g. <c>--key=value</c> settings naming stand-ins.</param>
    public static async Task<GatewayHost> StartAsync(string? root = null, string[]? extraArgs = null)
    {
        // Passing the root of a stopped host restarts it on the same configuration, data and
        // licence folders.
        root ??= Directory.CreateTempSubdirectory("dalnebex-").FullName;
        // Set before BuildAsync so the host composes with these folders. They stay set after the
        // host stops.
        Environment.SetEnvironmentVariable("RV_CONNECT_CONFIG_DIR", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("RV_CONNECT_DATA_DIR", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("RV_CONNECT_LICENSE_DIR", Path.Combine(root, "license"));
        // Port 0 picks a free port. The bound address is read back once the host has started.
        var app = await dalnebex.Connect.Program.BuildAsync(["--urls", "http://127.0.0.1:0", .. extraArgs ?? []]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new GatewayHost(root, app, new HttpClient { BaseAddress = new Uri(address) });
    }

    /// <summary>Stops the host, keeping its folder (for a restart on the same data).</summary>
    public async Task StopAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // The folder is deleted only after the host has stopped. An IOException from deleting it
        // is ignored.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
