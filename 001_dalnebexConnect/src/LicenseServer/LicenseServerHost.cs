/*
 * Configures and runs the license server as an ASP.NET Core app with two Kestrel listeners: a LAN
 * listener that is HTTP/1.1 with optional TLS, and an admin listener bound to loopback. Build
 * checks the ports, registers the lease, journal, signing-key and activation services as
 * singletons, resolves several of them up front, and adds middleware. That middleware splits
 * traffic by local port, checks an admin secret header, and turns exceptions into JSON error
 * envelopes. RunAsync picks the admin port, builds and runs the app, and reports listed startup
 * failures as a CLI error with exit code 1. LicenseServerListeners keeps the listen options and
 * certificate that the Kestrel callbacks set, so ports and the certificate pin can be read later.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace dalnebex.Connect.LicenseServer;

public static class LicenseServerHost
{
    /// <summary>Builds the self-hosted license server without binding or occupying resources.</summary>
    public static WebApplication Build(LicenseServerHostOptions options, string[]? args = null)
    {
        // Port 0 lets the system pick a port, so the collision check only rejects equal non-zero
        // ports. For example, 8080 and 8080 throws, while 0 and 0 passes.
        if (options.Port is < 0 or > 65535 || options.AdminPort is < 0 or > 65535 || (options.Port != 0 && options.Port == options.AdminPort))
        {
            throw new ArgumentException("invalid license server listener configuration");
        }
        // The flag is removed from the arguments given to the builder, so only the remaining
        // arguments reach the host. When the flag is present, console logging uses the JSON
        // formatter defined below.
        var diagnostics = args?.Contains("--diagnostics", StringComparer.Ordinal) ?? false;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = args?.Where(argument => argument != "--diagnostics").ToArray() ?? [],
            ContentRootPath = AppContext.BaseDirectory
        });
        if (diagnostics)
        {
            builder.Logging.AddConsole(console =>
            {
                console.FormatterName = LicenseServerJsonConsoleFormatter.FormatterName;
            });
            builder.Logging.AddConsoleFormatter<LicenseServerJsonConsoleFormatter, ConsoleFormatterOptions>();
        }
        // Native service integration should work for normal host deployments.
        builder.Host.UseSystemd();
        // The environment variable is checked before service-process detection, so the shim
        // lifetime wins when both would apply.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALNEBEX_WIN_SERVICE")))
        {
            // Explicit supervised-process mode: lets the WiX shim (dalnebex.LicenseServer.Service.exe) preserve
            // the historical service exit contract. The shim sets DALNEBEX_WIN_SERVICE only when it spawns this
            // process and owns the SCM registration. Direct interactive/test launches are untouched.
            builder.Services.AddSingleton<IHostLifetime, ShimLicenseServerLifetime>();
        }
        else if (OperatingSystem.IsWindows() && WindowsServiceProcess.IsServiceProcess())
        {
            builder.Services.AddSingleton<IHostLifetime, WindowsLicenseServerLifetime>();
        }
        // Both instances are created outside the container and captured by closures. The listeners
        // object that the Kestrel listen callbacks fill is the same one handed out by DI.
        var listeners = new LicenseServerListeners();
        var log = new LicenseServerLog();
        // Explicit LeaseOptions win over everything. Otherwise each value comes from
        // configuration, defaulting to a 60 s TTL and a 300 s grace period. Validate throws before
        // anything is bound.
        var leaseOptions = options.LeaseOptions ?? new LeaseOptions(
            builder.Configuration.GetValue<int?>(ConfigurationKeys.LeaseTtlSeconds) ?? 60,
            builder.Configuration.GetValue<int?>(ConfigurationKeys.UnverifiableGraceSeconds) ?? 300);
        leaseOptions.Validate();
        builder.Logging.AddProvider(log);
        builder.Services.AddSingleton(log);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(_ => listeners);
        // A factory defers exclusive lock acquisition to the first resolve, which the eager block
        // after Build forces.
        builder.Services.AddSingleton(_ => LicenseDirectoryLock.Acquire(options.Directory, LicenseDirectoryLockMode.Exclusive));
        builder.Services.AddSingleton(_ => new ServerSigningKey(options.Directory));
        builder.Services.AddSingleton(options.TimeProvider ?? TimeProvider.System);
        builder.Services.AddSingleton(options.Fingerprint ?? new HardwareFingerprint(HardwareInfoProviderFactory.CreateForOs()));
        builder.Services.AddSingleton<FloatingTokenValidator>();
        builder.Services.AddSingleton<FloatingPoolStore>();
        builder.Services.AddSingleton(_ => new LeaseJournal(options.Directory));
        // The lease options computed above are captured here rather than resolved from the
        // container.
        builder.Services.AddSingleton(sp => new LeaseService(sp.GetRequiredService<LeaseJournal>(), sp.GetRequiredService<FloatingPoolStore>(),
            sp.GetRequiredService<ServerSigningKey>(), sp.GetRequiredService<TimeProvider>(), leaseOptions));
        builder.Services.AddHostedService<LeaseSweeper>();
        builder.Services.AddSingleton<LicenseServerRuntime>();
        builder.Services.AddSingleton(sp =>
        {
            var config = new LicenseActivationOptions(sp.GetRequiredService<IConfiguration>());
            // Redirects are disabled; the base address and timeout come from the activation
            // settings in configuration.
            return new FloatingActivationClient(new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            {
                BaseAddress = config.FloatingPortalBaseUri,
                Timeout = config.Timeout
            }, sp.GetRequiredService<HardwareFingerprint>(),
                sp.GetRequiredService<ServerSigningKey>(), sp.GetRequiredService<LeaseService>());
        });
        
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Passing an empty configuration with reload off means no endpoint settings are read
            // from app configuration. The listeners come only from the two Listen calls below.
            kestrel.Configure(new ConfigurationBuilder().Build(), reloadOnChange: false);
            kestrel.AddServerHeader = false;
            // A body larger than 128 KiB fails when it is read, with a BadHttpRequestException
            // that the middleware turns into a 400 JSON envelope.
            kestrel.Limits.MaxRequestBodySize = 128 * 1024;
            kestrel.Listen(options.BindAddress ?? IPAddress.Any, options.Port, listen =>
            {
                listeners.Lan = listen;
                // LAN activation/lease requests are short bodied JSON. Never pay HTTP/2 handshakes for every lease.
                listen.Protocols = HttpProtocols.Http1;
                if (options.UseTls)
                {
                    // Uses a supplied certificate, or loads or creates one in the license
                    // directory using an optional path and password from configuration. Storing it
                    // lets its pin be logged at start and lets the listeners object dispose it.
                    var certificate = options.Certificate ?? LicenseServerCertificate.LoadOrCreate(
                        options.Directory,
                        builder.Configuration[ConfigurationKeys.TlsCertificatePath],
                        builder.Configuration[ConfigurationKeys.TlsCertificatePassword]);
                    listeners.Certificate = certificate;
                    listen.UseHttps(certificate);
                }
            });
            // The admin listener is always on loopback, whatever BindAddress the LAN listener
            // uses.
            kestrel.Listen(IPAddress.Loopback, options.AdminPort, listen =>
            {
                listeners.Admin = listen;
                listen.Protocols = HttpProtocols.Http1;
            });
        });
        var app = builder.Build();
        // Eager construction makes constructor failures surface inside Build() rather than on first request.
        try
        {
            // Resolving these runs their factories now: the directory lock is taken and the lease
            // service is built. Any exception lands in the catch below, which disposes the app and
            // rethrows.
            app.Services.GetRequiredService<LicenseDirectoryLock>();
            app.Services.GetRequiredService<LicenseServerListeners>();
            app.Services.GetRequiredService<LeaseService>();
            var runtime = app.Services.GetRequiredService<LicenseServerRuntime>();
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                // Identity is created only after start and uses listeners.AdminPort. Until then it
                // is null, so authenticated admin requests get 401.
                runtime.Identity = LicenseRuntimeIdentity.Create(options.Directory, listeners.AdminPort);
                if (listeners.Certificate is not null)
                {
                    app.Logger.LogInformation("license server TLS certificate SHA-256 {Sha256} — register this pin on each client (rv-connect license serve Show / activate --pin)",
                        LicenseServerCertificate.Pin(listeners.Certificate));
                }
            });
            app.Use(async (context, next) =>
            {
                // Worked cases: the admin port with an admin-prefixed path passes on. The LAN port
                // with an admin path gives 404. The admin port with any other path also gives 404.
                // The admin port is further rejected with 404 unless the remote address is
                // loopback.
                var localAdmin = context.Connection.LocalPort == listeners.AdminPort;
                var adminApi = context.Request.Path.StartsWithSegments(LicenseAdminRoutes.Prefix);
                // The admin API is only honored on its dedicated loopback listener. The LAN listener has no
                // application-layer admin gate, so a path-based 404 here (REQ-LS-018) — it is the status shell on
                // the LAN listener only. LocalPort disambiguates listeners that bind the same wildcard address.
                if (localAdmin != adminApi || (localAdmin && (context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                context.Response.Headers.CacheControl = "no-store";
                // The Events route skips the header check but is still limited to the admin
                // listener and a loopback caller.
                if (localAdmin && context.Request.Path != LicenseAdminRoutes.Events)
                {
                    var presented = context.Request.Headers["X-RV-Connect-Admin"].ToString();
                    var expected = runtime.Identity?.Record.Secret;
                    // Both values are compared as UTF-8 bytes with FixedTimeEquals, so for equal
                    // lengths the time taken does not depend on where the bytes first differ. A
                    // different length simply returns false.
                    if (expected is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected)))
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                }
                try
                {
                    await next(context);
                }
                catch (LeaseServerException exception)
                {
                    context.Response.StatusCode = exception.StatusCode;
                    // Detail is round-tripped through the CLI JSON options into a dictionary so
                    // that code, message and nextStep can be merged into the same object. Any
                    // Detail keys with those names are overwritten.
                    var body = exception.Detail is null ? new Dictionary<string, object?>() : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(exception.Detail, CliResult.JsonOptions))!;
                    body[CliJsonFields.Code] = exception.Code;
                    var error = LicenseServerErrors.Describe(exception.Code);
                    body["message"] = error.Message;
                    body["nextStep"] = error.NextStep;
                    await context.Response.WriteAsJsonAsync(body);
                }
                catch (Microsoft.AspNetCore.Http.BadHttpRequestException)
                {
                    // Parameter reads can hit Kestrel's 128 KiB request ceiling outside the endpoint lambda; answer with the
                    // documented remediation envelope rather than Kestrel's bare status (REQ-LS-110 / REQ-LS-029).
                    context.Response.StatusCode = 400;
                    await context.Response.WriteAsJsonAsync(new { code = CliExitCode.Error.ToString(), message = "request exceeds the accepted size ceiling", nextStep = "split or shrink the request and retry" });
                }
                catch (Exception exception) when (!context.Response.HasStarted && exception is not OperationCanceledException)
                {
                    // Turn transport/database failures into the same bounded JSON envelope clients already expect (REQ-LS-110),
                    // while preserving HTTP 200/error for business-level lease outcomes (REQ-LS-094). Type name only: no internals.
                    app.Logger.LogWarning("license server request failed with {exception}", exception.GetType().Name);
                    context.Response.StatusCode = 500;
                    await context.Response.WriteAsJsonAsync(new { code = CliExitCode.Error.ToString(), message = "license server temporarily unavailable", nextStep = "retry; check `rv-connect license serve status` and server logs" });
                }
            });
            app.MapLicenseServerEndpoints();
            return app;
        }
        catch { app.DisposeAsync().AsTask().GetAwaiter().GetResult(); throw; }
    }

    public static async Task<int> RunAsync(RuntimeTarget target, string[] args)
    {
        try
        {
            // Admin port precedence: an explicit --admin-port argument first, then
            // target.AdminPort, then the resolver's default.
            var adminPortOption = Option(args, "--admin-port");
            var adminPort = adminPortOption is not null
                ? RuntimeTargetResolver.ResolveLicenseServerAdminPort(adminPortOption, null)
                : target.AdminPort ?? RuntimeTargetResolver.ResolveLicenseServerAdminPort(null, null);
            await using var app = Build(new LicenseServerHostOptions(target.LicenseDirectory, target.Port, adminPort), args);
            await app.RunAsync();
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or CryptographicException or FormatException)
        {
            var result = new CliResult(CliExitCode.Error, "license_server_startup_failed", "license server startup failed", "check --license-dir and port availability");
            // Output verbosity follows the same --diagnostics flag that Build reads.
            Console.Error.WriteLine(result.Format(args.Contains("--diagnostics", StringComparer.Ordinal)));
            return 1;
        }
    }

    /// <summary>
    /// Accepts both "--key=value" and "--key value", and the first match wins. For example,
    /// ["--admin-port=9000"] and ["--admin-port","9000"] both return "9000". A trailing
    /// "--admin-port" with nothing after it throws ArgumentException, which RunAsync reports as a
    /// startup failure.
    /// </summary>
    private static string? Option(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(key + '=', StringComparison.Ordinal)) return args[i][(key.Length + 1)..];
            if (args[i] == key)
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"{key} requires a value");
                }

                return args[i + 1];
            }
        }

        return null;
    }
}

/// <summary>
/// Holds what the Kestrel listen callbacks capture, so bound ports and the TLS pin can be read
/// outside Kestrel configuration.
/// </summary>
public sealed class LicenseServerListeners : IDisposable
{
    internal ListenOptions? Lan { get; set; }
    internal ListenOptions? Admin { get; set; }
    internal X509Certificate2? Certificate { get; set; }
    /// <summary>
    /// Each port reads 0 until its listen callback has stored the options.
    /// </summary>
    public int LanPort => Lan?.IPEndPoint?.Port ?? 0;
    public int AdminPort => Admin?.IPEndPoint?.Port ?? 0;
    public string? CertificateSha256 => Certificate is null ? null : LicenseServerCertificate.Pin(Certificate);

    /// <summary>
    /// Disposes whichever certificate was stored, including one passed in through the host options.
    /// </summary>
    public void Dispose() => Certificate?.Dispose();
}

/// <summary>
/// Holds the runtime identity set at application start; the admin middleware reads its secret on
/// each request.
/// </summary>
public sealed class LicenseServerRuntime : IDisposable
{
    public LicenseRuntimeIdentity? Identity { get; internal set; }

    public void Dispose() => Identity?.Dispose();
}

public sealed class LicenseServerJsonConsoleFormatter : ConsoleFormatter
{
    public const string FormatterName = "license-server-json";

    public LicenseServerJsonConsoleFormatter() : base(FormatterName)
    {
    }

    /// <summary>
    /// The exception argument is never used: the message is formatted with a null exception. The
    /// timestamp is taken when the line is written, and each entry becomes a single JSON line
    /// tagged version 1.
    /// </summary>
    public override void Write<TState>(in Microsoft.Extensions.Logging.Abstractions.LogEntry<TState> entry,
        IExternalScopeProvider? scopeProvider, TextWriter writer)
    {
        // No scope properties and no traceback: diagnostics stay reconstruction-safe even under a verbose flag.
        writer.WriteLine(JsonSerializer.Serialize(new
        {
            version = 1,
            timestamp = DateTimeOffset.UtcNow,
            level = entry.LogLevel.ToString(),
            category = entry.Category,
            message = entry.Formatter(entry.State, null)
        }));
    }
}
