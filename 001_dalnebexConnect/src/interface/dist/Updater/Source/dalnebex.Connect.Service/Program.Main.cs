using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Protocols.Fmi;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>Loopback address the gateway listens on unless <c>--urls</c> names another.</summary>
        internal const string DefaultUrl = "http://127.0.0.1:5100";

        public static async Task<int> Main(string[] args)
        {
            if (await RunLicenseCliAsync(args) is { } licenseExit)
                return licenseExit;
            if (await RunLicenseServerCliAsync(args) is { } licenseServerExit)
                return licenseServerExit;

            var app = await BuildAsync(args);
            await app.RunAsync();
            return 0;
        }

        /// <summary>
        /// Composes the gateway: configuration, logging, the core services, the endpoint groups; loads the
        /// configuration before any hosted service starts. The caller runs (or starts) the returned host.
        /// </summary>
        internal static async Task<WebApplication> BuildAsync(string[] args)
        {
            var projectRoot = ResolveProjectRoot(args);
            var builder = WebApplication.CreateBuilder(args);
            EarlyConfigurationDecorator?.Invoke(builder.Configuration);
            if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(DefaultUrl);

            var logBuffer = new LogBuffer();
            var logChannel = new BridgeLogChannel();
            builder.Logging.AddProvider(new RingBufferLoggerProvider(logBuffer, logChannel));

            var services = builder.Services;
            services.AddSingleton(logBuffer);
            services.AddSingleton(logChannel);
            AddLicensing(builder);
            services.AddSingleton(sp => InterfaceAllowList.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(_ => new ActiveDocumentLease());
            if (projectRoot is not null)
                services.AddSingleton(sp => new ProjectConnectStore(projectRoot,
                    ProjectManifest.Load(projectRoot, message => sp.GetRequiredService<ILogger<Program>>().LogWarning("{Message}", message)),
                    sp.GetRequiredService<ILogger<ProjectConnectStore>>()));
            services.AddSingleton(sp => new ConfigStore(
                sp.GetRequiredService<ILogger<ConfigStore>>(),
                licenseService: sp.GetRequiredService<LicenseService>(),
                allowList: sp.GetRequiredService<InterfaceAllowList>(),
                projectStore: sp.GetService<ProjectConnectStore>(),
                documentLease: sp.GetRequiredService<ActiveDocumentLease>()));
            services.AddSingleton(sp => new SignalStore(
                sp.GetRequiredService<ILogger<SignalStore>>(), sp.GetRequiredService<LicenseService>()));
            services.AddSingleton(sp => new FmuStore(
                PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>()),
                FmuOptions.From(sp.GetRequiredService<IConfiguration>()),
                sp.GetRequiredService<ILogger<FmuStore>>()));

            var app = builder.Build();
            var logger = app.Services.GetRequiredService<ILogger<Program>>();
            app.Services.GetRequiredService<LicenseService>().Initialize(null);
            var store = app.Services.GetRequiredService<ConfigStore>();
            await store.LoadAsync();
            logger.LogInformation("Configuration: {Path}", projectRoot ?? Path.Combine(
                PlatformPaths.ResolveConfigDirectory(), ConfigStore.ConfigFileName));

            app.MapConfigOpsEndpoints();
            app.MapProfileEndpoints();
            app.MapLogEndpoints();
            app.MapThirdPartyNoticesEndpoint();
            MapLicensing(app);
            return app;
        }
    }
}
