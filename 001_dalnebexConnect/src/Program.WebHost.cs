/*
 * Chooses how the HMI web front end is served and wires that choice into the host. AddWebHost
 * resolves a selection from configuration and the project root, registers it with the runtime
 * layout and dev proxy, and then adds what the mode needs: a supervised dev server in Dev mode, or
 * an archive extracted under the data root and exposed as a file provider in Embedded mode.
 * UseWebHost, called on the built app, logs the mode, maps the web endpoints and adds the matching
 * static files, local build or dev proxy handling. A test hook can supply the archive in place of
 * the manifest resource.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Delivery;
using dalnebex.Connect.Security;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>Test seam: the zipped HMI used in place of the manifest resource (the build embeds none).</summary>
        internal static Func<Stream>? EmbeddedHmiArchiveForTest { get; set; }

        /// <summary>Resolves the web host mode (Web:Mode) and registers what that mode serves.</summary>
        /// <summary>Setting (or <c>--DevServerAutostart=false</c>) that keeps the dev server stopped until started.</summary>
        internal const string DevServerAutostartKey = "DevServerAutostart";

        /// <summary>Setting that accepts a changed dependency fingerprint for this host run.</summary>
        internal const string DevServerAcceptDependenciesKey = "DevServerAcceptDependencies";

        internal static WebHostSelection AddWebHost(WebApplicationBuilder builder, string? projectRoot)
        {
            var configuration = builder.Configuration;
            // With a test archive set, the probes report the embedded HMI as available, so the
            // resolver can pick Embedded mode even though the build embeds no resource.
            var probes = EmbeddedHmiArchiveForTest is null ? new WebHostProbes() : new WebHostProbes { EmbeddedHmiAvailable = () => true };
            var selection = WebHostModeResolver.Resolve(configuration,
                WebHostModeResolver.ResolveProjectRoot(projectRoot, configuration), probes);
            builder.Services.AddSingleton(selection);
            builder.Services.AddSingleton(_ => new DevProxyReservations(false));
            builder.Services.AddDevProxy(selection);
            var layout = RuntimeLayoutResolver.Resolve(configuration, selection, projectRoot: projectRoot);
            // Created on first request because the model layout comes from ModelStore in the
            // container; selection, layout and port are captured now.
            builder.Services.AddSingleton(sp => new WebRuntimeInfo(selection, layout,
                sp.GetRequiredService<ModelStore>().Layout, ConfiguredPort(configuration)));
            if (selection.Mode == WebHostMode.Dev)
            {
                // Only Dev mode registers the supervisor, so GetService for it returns null in
                // every other mode. Autostart defaults to true and dependency acceptance to false
                // when the settings are absent.
                builder.Services.AddSingleton(sp => new DevServerSupervisor(new DevServerOptions
                {
                    WebRoot = selection.DevRoot!,
                    Port = selection.DevPort,
                    ConnectPort = ConfiguredPort(configuration),
                    Autostart = configuration.GetValue(DevServerAutostartKey, true),
                    AcceptDependencies = configuration.GetValue(DevServerAcceptDependenciesKey, false),
                }, sp.GetRequiredService<ILogger<DevServerSupervisor>>(), null,
                    new DependencyAcknowledgementStore(layout.DataRoot)));
                // The hosted service resolves the same singleton rather than building a second
                // supervisor, so the host starts and stops the instance others receive.
                builder.Services.AddHostedService(sp => sp.GetRequiredService<DevServerSupervisor>());
            }
            if (selection.Mode == WebHostMode.Embedded)
            {
                // Null outside tests; the archive is disposed once extraction returns.
                using var archive = EmbeddedHmiArchiveForTest?.Invoke();
                // The assembly version, or "0" when it has none, goes to extraction along with the
                // data root.
                var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0";
                var provider = ExtractEmbeddedHmi(version, PlatformPaths.ResolveDataRoot(configuration), NoStartupProgress.Instance, archive);
                // When extraction yields no provider, IFileProvider stays unregistered, and
                // UseWebHost's Embedded case then serves no files.
                if (provider is not null)
                {
                    builder.Services.AddSingleton<IFileProvider>(provider);
                    builder.Services.AddSingleton(EmbeddedShellAssets.FromFileProvider(provider));
                }
            }
            return selection;
        }

        /// <summary>
        /// Serves the selected HMI behind every mapped route: the extracted embedded build, the hash-verified local
        /// build, the dev server through the reverse proxy, or nothing (remote, off).
        /// </summary>
        internal static void UseWebHost(WebApplication app, WebHostSelection selection)
        {
            var logger = app.Services.GetRequiredService<ILogger<Program>>();
            // The notice is appended in parentheses only when the resolver set one.
            logger.LogInformation("Web host mode {Mode}{Notice}", selection.Mode,
                selection.Notice is null ? "" : " (" + selection.Notice + ")");
            // Web endpoints are mapped in every mode, before any static, fallback or proxy
            // handling.
            app.MapWebEndpoints();
            switch (selection.Mode)
            {
                // The when clause means Embedded with no extracted provider matches no case, so
                // nothing is served.
                case WebHostMode.Embedded when app.Services.GetService<IFileProvider>() is { } provider:
                    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
                    app.UseStaticFiles(new StaticFileOptions { FileProvider = provider });
                    // Routes that match nothing fall back to the index page from the same
                    // provider, so deep links into the HMI still load its shell.
                    app.MapFallbackToFile(ApiHost.IndexPage, new StaticFileOptions { FileProvider = provider });
                    break;
                case WebHostMode.LocalBuild:
                    // The ! asserts that LocalBuildTarget is set in this mode; the data root is
                    // resolved again from the app's configuration.
                    app.UseLocalBuild(selection.LocalBuildTarget!, PlatformPaths.ResolveDataRoot(app.Configuration));
                    break;
                case WebHostMode.Dev:
                    app.UseDevProxy(selection);
                    break;
                // Remote only logs the URL; modes without a case add nothing.
                case WebHostMode.Remote:
                    logger.LogInformation("The HMI is served by {Url}", selection.RemoteUrl);
                    break;
            }
        }

        /// <summary>
        /// Do-nothing progress sink used for extraction during service registration: Begin returns
        /// the instance itself, whose Dispose is empty, so one shared instance serves every call.
        /// </summary>
        private sealed class NoStartupProgress : IStartupProgressSink, IDisposable
        {
            public static readonly NoStartupProgress Instance = new();
            public IDisposable Begin(string message, bool showVisualProgress) => this;
            public void Dispose() { }
        }
    }
}
