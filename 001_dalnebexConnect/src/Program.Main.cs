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
using dalnebex.Connect.Historian;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Plc.Codesys4;
using dalnebex.Connect.Protocols.Fmi;
using dalnebex.Connect.Protocols.TwinCat;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Cors.Infrastructure;
using dalnebex.Connect.Diagnostics;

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
            if (dalnebex.Connect.Cli.RunTestsCliOptions.IsInvocation(args))
                return await dalnebex.Connect.Cli.RunTestsCli.RunMainAsync(args, Console.Out);
            if (dalnebex.Connect.Cli.ViewerServiceCliOptions.IsInvocation(args))
                return await dalnebex.Connect.Cli.ViewerServiceCli.RunMainAsync(args, Console.Out);
            if (await RunCustomerCliAsync(args) is { } customerExit)
                return customerExit;
            if (await RunUpdateHelperAsync(args) is { } updateHelperExit)
                return updateHelperExit;
            if (await HandOverStagedUpdateAsync(CreateUpdateEnvironment(new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build(),
                    ResolveProjectRoot(args)), dalnebex.Connect.Update.UpdateHelper.PlatformRestartCoordinator(), args))
                return 0;

            if (OfferInstallUpgrade(args, Console.Out, AskOnConsole) is { } upgradeExit)
                return upgradeExit;

#if WINDOWS
            var splash = Environment.UserInteractive ? SplashScreen.Show("Starting the gateway…") : null;
#endif
            var app = await BuildAsync(args);
            await app.StartAsync();
#if WINDOWS
            splash?.Close();
            if (Environment.UserInteractive)
                RunTray(app);
#endif
            await ShowFirstRunAsync(app, Console.Out, AskOnConsole);
            await app.WaitForShutdownAsync();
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
            var webHost = AddWebHost(builder, projectRoot);

            var logBuffer = new LogBuffer();
            var logChannel = new BridgeLogChannel();
            builder.Logging.AddProvider(new RingBufferLoggerProvider(logBuffer, logChannel));
            var diagnosticsSink = new DiagnosticsLogSink();
            builder.Logging.AddProvider(new DiagnosticsLoggerProvider(diagnosticsSink));

            var services = builder.Services;
            services.AddSingleton(logBuffer);
            services.AddSingleton(logChannel);
            services.AddSingleton(diagnosticsSink);
            services.AddSingleton(sp => new DiagnosticsLogWriter(
                Path.Combine(PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>()), "diagnostics"),
                DiagnosticsLogOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>())));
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
                sp.GetRequiredService<FmuOptions>(),
                sp.GetRequiredService<ILogger<FmuStore>>()));
            services.AddSingleton(_ => new TcpRouterService());
            services.AddSingleton(_ => new WriteGateStats());
            services.AddSingleton(sp => new ConnectListener(sp.GetRequiredService<IServer>(), ConfiguredPort(sp.GetRequiredService<IConfiguration>())));
            services.AddSingleton(sp => new WorkerManager(
                sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<SignalStore>(),
                sp.GetRequiredService<TcpRouterService>(),
                sp.GetRequiredService<ILoggerFactory>(),
                sp.GetRequiredService<ILogger<WorkerManager>>(),
                sp.GetRequiredService<LicenseService>(),
                sp.GetRequiredService<InterfaceAllowList>(),
                sp.GetRequiredService<FmuStore>(),
                writeGateStats: sp.GetRequiredService<WriteGateStats>(),
                listener: sp.GetRequiredService<ConnectListener>(),
                configuration: sp.GetRequiredService<IConfiguration>(),
                writeSeats: sp.GetService<WriteSeatRegistry>(),
                lifetime: sp.GetRequiredService<IHostApplicationLifetime>()));
            services.AddHostedService(sp => sp.GetRequiredService<WorkerManager>());
            services.AddSingleton(sp => new SignalMappingService(sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<SignalStore>(), sp.GetRequiredService<ILogger<SignalMappingService>>(),
                sp.GetService<WriteSeatRegistry>()));
            services.AddHostedService(sp => sp.GetRequiredService<SignalMappingService>());
            services.AddSingleton(_ => new DiscoveryResultCache());
            services.AddSingleton(sp => new SignalRenameOperations(sp.GetRequiredService<ILogger<SignalRenameOperations>>()));
            services.AddSingleton(sp => new BridgePairingService(sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<ILogger<BridgePairingService>>()));
            services.AddSingleton(sp => new OriginPolicy(sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<BridgePairingService>(), sp.GetRequiredService<ILogger<OriginPolicy>>()));
            services.AddSingleton(_ => new WebViewerBridge());
            services.AddHostedService(sp => new WebViewerLogRelay(sp.GetRequiredService<BridgeLogChannel>(),
                sp.GetRequiredService<WebViewerBridge>(), sp.GetRequiredService<ILogger<WebViewerLogRelay>>()));
            services.AddSingleton(sp => new WebSocketBridge(sp.GetRequiredService<SignalStore>(),
                sp.GetRequiredService<ILogger<WebSocketBridge>>(), sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<LicenseService>(), sp.GetRequiredService<WorkerManager>(),
                sp.GetRequiredService<DiscoveryResultCache>()));
            services.AddHostedService(sp => sp.GetRequiredService<WebSocketBridge>());
            services.AddHostedService(sp => new ConfigChangeNotifier(sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<WebSocketBridge>().SendConfigAsync, sp.GetRequiredService<ILogger<ConfigChangeNotifier>>(),
                ConfigChangeNotifier.DefaultDebounce, ConfigChangeNotifier.DefaultMaxWait,
                sendSettings: sp.GetRequiredService<WebSocketBridge>().SendSettingsAsync));
            services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("Codesys4").Get<Codesys4Settings>() ?? new Codesys4Settings());
            services.AddSingleton(sp => new Codesys4Jobs(sp.GetRequiredService<IHostApplicationLifetime>()));
            services.AddSingleton(_ => new Codesys4BuildState());
            services.AddSingleton<IProcessRunner>(_ => new ProcessRunner());
            services.AddSingleton<IServiceController>(_ => OperatingSystem.IsWindows() ? new WindowsC4ServiceController() : new UnsupportedC4ServiceController());
            services.AddSingleton<IC4ApplicationFiles>(_ => new C4ApplicationFiles());
            services.AddSingleton<IC4ModbusReader>(_ => new C4ModbusReader());
            services.AddSingleton(sp => new C4CliRunner(sp.GetRequiredService<IProcessRunner>(), sp.GetRequiredService<Codesys4BuildState>(),
                sp.GetRequiredService<Codesys4Settings>()));
            services.AddSingleton(sp => new Codesys4Deployer(sp.GetRequiredService<Codesys4BuildState>(), sp.GetRequiredService<Codesys4Settings>(),
                sp.GetRequiredService<IServiceController>(), sp.GetRequiredService<IC4ApplicationFiles>(), sp.GetRequiredService<IC4ModbusReader>()));
            services.AddSingleton(sp => new LoopProbe(sp.GetRequiredService<SignalStore>(), sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<WebSocketBridge>(), sp.GetRequiredService<WebViewerBridge>(),
                sp.GetRequiredService<WorkerManager>(), sp.GetRequiredService<ILogger<LoopProbe>>()));
            services.AddCors();
            services.AddSingleton<ICorsPolicyProvider>(sp => new OriginCorsPolicyProvider(sp.GetRequiredService<OriginPolicy>()));
            services.AddSingleton(sp => new RequestGate(sp.GetRequiredService<OriginPolicy>(), sp.GetRequiredService<ConfigStore>(),
                sp.GetService<EmbeddedShellAssets>() ?? new EmbeddedShellAssets([]), sp.GetRequiredService<ILogger<RequestGate>>(),
                sp.GetRequiredService<IConfiguration>()[ConnectSettings.ApiKey], sp.GetRequiredService<IConfiguration>()[ConnectSettings.DevApiKey],
                pairingEnabled: true));
            services.AddSingleton(sp => new ViewerServiceOptions
            {
                DataRoot = PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>()),
                Origin = new Uri("http://127.0.0.1:" + ConfiguredPort(sp.GetRequiredService<IConfiguration>())),
            });
            services.AddSingleton(sp => new ViewerServiceSupervisor(
                sp.GetRequiredService<ViewerServiceOptions>(),
                new ViewerProcessLauncher(),
                () => sp.GetRequiredService<ConfigStore>().Config.ViewerService ?? new ViewerServiceConfig(),
                () => true,
                new ViewerServiceHooks
                {
                    Delay = Task.Delay,
                    WatchdogDelay = Task.Delay,
                    FileExists = File.Exists,
                    ProcFs = OperatingSystem.IsLinux() ? new LinuxProcFs() : new UnsupportedProcFs(),
                    BrowserFileSystem = new PhysicalViewerBrowserFileSystem(),
                },
                sp.GetRequiredService<ActiveDocumentLease>()));
            services.AddHostedService(sp => new ViewerServiceLifetime(sp.GetRequiredService<ViewerServiceSupervisor>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<IHostApplicationLifetime>(),
                sp.GetRequiredService<ILogger<ViewerServiceLifetime>>(), sp.GetRequiredService<IConfiguration>()));
            services.AddHistorian();
            AddDiagnosis(services);
            AddCad(builder);
            AddAiPrompt(services, builder.Configuration);
            services.AddMultiuserRelay(builder.Configuration);
            services.AddSingleton(sp => new ModelStore(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => FmuOptions.From(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new FmuUploadRateLimiter(sp.GetRequiredService<FmuOptions>()));
            services.AddSingleton(sp => new FmuLeaseRegistry(sp.GetRequiredService<FmuOptions>()));
            services.AddSingleton(sp => new FmuInstanceService(sp.GetRequiredService<ConfigStore>(),
                sp.GetRequiredService<FmuStore>(), sp.GetRequiredService<FmuLeaseRegistry>()));
            services.AddSingleton(sp => new FmuLeaseReaper(sp.GetRequiredService<FmuLeaseRegistry>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<FmuOptions>(), sp.GetRequiredService<ILogger<FmuLeaseReaper>>()));
            services.AddHostedService(sp => sp.GetRequiredService<FmuLeaseReaper>());
            AddUpdates(services, projectRoot);
            AddAgents(builder);
            AddMcp(builder);
            AddImport(builder);
            AddUsd(builder);
            services.AddSingleton(sp => new PortalNewsClient(PortalClient(sp.GetRequiredService<LicenseActivationOptions>().PortalBaseUri,
                TimeSpan.FromSeconds(10)), sp.GetRequiredService<ILogger<PortalNewsClient>>()));
            services.AddSingleton(sp => new NewsSeenStore(sp.GetRequiredService<ILogger<NewsSeenStore>>(),
                PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>())));
            services.AddSingleton(sp => new NewsEgressOptions(sp.GetRequiredService<IConfiguration>().GetValue(nameof(NewsEgressOptions.NewsEgressAllowed), true)));

            var app = builder.Build();
            diagnosticsSink.Attach(app.Services.GetRequiredService<DiagnosticsLogWriter>());
            var logger = app.Services.GetRequiredService<ILogger<Program>>();
            app.Services.GetRequiredService<LicenseService>().Initialize(null);
            var store = app.Services.GetRequiredService<ConfigStore>();
            await store.LoadAsync();
            logger.LogInformation("Configuration: {Path}", projectRoot ?? Path.Combine(
                PlatformPaths.ResolveConfigDirectory(), ConfigStore.ConfigFileName));

            app.UseWebSockets();
            app.UseMiddleware<ApiKeyMiddleware>();
            var requestGate = app.Services.GetRequiredService<RequestGate>();
            app.Use(next => context => requestGate.InvokeAsync(context, next));
            app.UseCors();
            app.UseApiBridgeHeaders();
            app.MapConfigEndpoints();
            app.MapConfigOpsEndpoints();
            app.MapInterfaceTypeEndpoints();
            app.MapStatusEndpoints();
            app.MapDiscoveryEndpoints();
            app.MapSignalValidationEndpoints();
            app.MapSignalRenameEndpoints();
            app.MapApiBridgeEndpoints();
            app.MapViewerSocket();
            app.MapBrowserBridge();
            app.MapViewerServiceEndpoints();
            // The gateway's identity, as the viewer-service CLI probes it before it talks to a running gateway.
            // The update helper probes the release section for the candidate's own version.
            app.MapGet("/health", (ConfigStore config, dalnebex.Connect.Update.ReleaseIdentity release) => Microsoft.AspNetCore.Http.Results.Json(new
            {
                instance = config.Instance,
                version = typeof(Program).Assembly.GetName().Version?.ToString(),
                backblueConnect = new { semver = release.Semver, build = release.Build },
            }));
            app.MapUpdateEndpoints();
            app.MapActiveDocumentEndpoints();
            app.MapCodesys4Endpoints();
            app.MapFmuEndpoints();
            app.MapHistorianEndpoints();
            app.MapProfileEndpoints();
            app.MapLogEndpoints();
            app.MapThirdPartyNoticesEndpoint();
            app.MapLoopProbeEndpoints();
            MultiuserEndpoints.Map(app);
            app.MapModelEndpoints();
            app.MapNewsEndpoints();
            MapDiagnosis(app);
            MapAgents(app);
            MapAiPrompt(app);
            MapCad(app);
            MapImport(app);
            MapUsd(app);
            // Uploaded models are downloaded under the URL prefix the model store answers with.
            var models = app.Services.GetRequiredService<ModelStore>();
            if (models.ModelsDir is { } modelsDir)
                app.UseStaticFiles(new StaticFileOptions
                {
                    RequestPath = "/files/" + models.Layout.UrlPrefix,
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Directory.CreateDirectory(modelsDir).FullName),
                    ContentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider { Mappings = { [".dalnebex"] = "application/octet-stream" } },
                });
            app.MapLocalPageEndpoints(ConfiguredPort(app.Configuration));
            MapLicensing(app);
            MapMcp(app);
            UseWebHost(app, webHost);
            return app;
        }
    }
}
