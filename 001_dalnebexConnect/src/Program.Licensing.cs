/*
 * Registers and wires gateway licensing. AddLicensing reads the pairing file from the licence
 * directory while the services are composed. When a LAN licence server is configured, one
 * LeaseClient supplies the entitlement to LicenseService and the seats to WriteSeatRegistry;
 * otherwise both fall back to the local licence and LocalSeatLeaseSource. The portal clients all
 * come from PortalClient, which turns off redirects. The runtime identity is built only when first
 * resolved, and MapLicensing resolves it once the server has started, because ListenerPort needs
 * the bound addresses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Delivery;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.LicenseServer.Client;
using dalnebex.Connect.Licensing.WriteSeats;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// Licensing of the gateway: the licence store and service (on the local token, or on a paired licence
        /// server's leases), the activation and registration portal clients, the customer key and the repository
        /// sync, the runtime identity, the write seats and the licence clock.
        /// </summary>
        internal static void AddLicensing(WebApplicationBuilder builder)
        {
            var services = builder.Services;
            services.AddSingleton(sp => new LicenseStore(
                sp.GetRequiredService<ILogger<LicenseStore>>(), directory: PlatformPaths.ResolveLicenseDirectory()));
            // GetService returns null when no LeaseClient is registered, so an unpaired gateway
            // passes a null entitlement.
            services.AddSingleton(sp => new LicenseService(
                sp.GetRequiredService<LicenseStore>(), sp.GetRequiredService<ILogger<LicenseService>>(),
                sp.GetService<LeaseClient>()?.Entitlement, sp.GetRequiredService<LicenseRegistrationClient>(),
                sp.GetRequiredService<HardwareFingerprint>(), sp.GetRequiredService<LicenseRegistrationOptions>()));

            // A gateway paired with a LAN licence server (`license client set`) takes its entitlement and its write
            // seats from the server's leases; otherwise the local licence and the local seat pool.
            var paired = LeaseClientConfiguration.Load(PlatformPaths.ResolveLicenseDirectory(), ConfiguredPort(builder.Configuration));
            // This check runs once during composition, so a pairing made later leaves this host's
            // registrations unchanged.
            if (paired is not null)
            {
                // One instance under three service types; the container disposes it once, as the hosted service.
                var lease = new LeaseClient(paired);
                services.AddSingleton(lease);
                services.AddSingleton<ISeatLeaseSource>(lease);
                // The factory returns the same instance, so the host starts and stops the very
                // client that the other two registrations hand out.
                services.AddHostedService(_ => lease);
            }

            services.AddSingleton(sp => new HardwareFingerprint(
                HardwareInfoProviderFactory.CreateForOs(sp.GetRequiredService<ILoggerFactory>())));
            services.AddSingleton(sp => new LicenseActivationOptions(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new LicenseRegistrationOptions(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp =>
            {
                var options = sp.GetRequiredService<LicenseRegistrationOptions>();
                // TrimEnd plus one slash leaves exactly one trailing slash, so relative request
                // paths are appended to the base rather than replacing its last segment; a base
                // ending in /portal or /portal/ becomes /portal/ either way.
                return new LicenseRegistrationClient(PortalClient(
                    new Uri(options.PortalBaseUri.AbsoluteUri.TrimEnd('/') + "/"), options.RequestTimeout));
            });
            services.AddSingleton(sp =>
            {
                var options = sp.GetRequiredService<LicenseActivationOptions>();
                // Same normalization with api/ appended, so a base ending in /portal/ becomes
                // /portal/api/.
                return new LicenseActivationClient(
                    PortalClient(new Uri(options.PortalBaseUri.AbsoluteUri.TrimEnd('/') + "/api/"), options.Timeout),
                    sp.GetRequiredService<HardwareFingerprint>(), sp.GetRequiredService<LicenseService>(),
                    sp.GetRequiredService<CustomerKeyClient>(), sp.GetRequiredService<CustomerKeyStore>());
            });

            services.AddSingleton(sp => new CustomerKeyOptions(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new CustomerKeyStore(LicenseDirectory(sp)));
            // This portal address is used as configured, without the slash normalization above,
            // and with a fixed 15-second timeout.
            services.AddSingleton(sp => new CustomerKeyClient(
                PortalClient(sp.GetRequiredService<CustomerKeyOptions>().Portal, TimeSpan.FromSeconds(15)),
                sp.GetRequiredService<CustomerKeyStore>(), sp.GetRequiredService<HardwareFingerprint>(),
                sp.GetRequiredService<LicenseService>()));
            services.AddSingleton<IRepoDeliverySource>(sp => new GitDeliverySource(sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<CustomerKeyOptions>(), sp.GetRequiredService<CustomerKeyStore>()));
            // RepoSync works under the configured data root and fetches through whichever
            // IRepoDeliverySource is registered, here the Git one.
            services.AddSingleton(sp => new RepoSync(PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>()),
                sp.GetRequiredService<CustomerKeyClient>(), sp.GetRequiredService<CustomerKeyStore>(),
                sp.GetRequiredService<IRepoDeliverySource>()));

            // The proof binds the port the gateway really listens on, so the record is made once the server is bound.
            services.AddSingleton(sp => LicenseRuntimeIdentity.Create(LicenseDirectory(sp), ListenerPort(sp),
                warning: message => sp.GetRequiredService<ILogger<LicenseRuntimeIdentity>>().LogWarning("{Message}", message)));

            // Always registered, but the registry uses it only when no ISeatLeaseSource exists,
            // that is, when there is no paired lease client.
            services.AddSingleton(sp => new LocalSeatLeaseSource(
                sp.GetRequiredService<LicenseStore>(), sp.GetRequiredService<LicenseService>()));
            services.AddSingleton(sp => new WriteSeatRegistry(
                sp.GetService<ISeatLeaseSource>() ?? sp.GetRequiredService<LocalSeatLeaseSource>()));

            services.AddHostedService(sp => new LicenseTimeFloorWorker(sp.GetRequiredService<LicenseStore>()));
            services.AddHostedService(sp => new CustomerKeyRefreshWorker(
                sp.GetRequiredService<CustomerKeyClient>(), sp.GetRequiredService<ILogger<CustomerKeyRefreshWorker>>()));
        }

        /// <summary>The licence, activation, customer and write-seat endpoints and the configuration-write guard.</summary>
        internal static void MapLicensing(WebApplication app)
        {
            app.UseMiddleware<DocumentLeaseMiddleware>();
            app.MapLicenseEndpoints();
            app.MapCustomerEndpoints();
            app.MapWriteSeatEndpoints();
            // Resolving the identity for the first time runs its factory, which calls
            // ListenerPort. Once ApplicationStarted fires, the server is bound. The listed
            // failures are only logged, so startup goes on without runtime proofs.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                try { app.Services.GetRequiredService<LicenseRuntimeIdentity>(); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    app.Logger.LogWarning(exception, "The licence runtime identity could not be published; runtime proofs are unavailable.");
                }
            });
        }

        /// <summary>The port of the first configured listener URL (the default URL's without <c>--urls</c>).</summary>
        private static int ConfiguredPort(IConfiguration configuration)
        {
            var first = (configuration["urls"] ?? DefaultUrl).Split(';', StringSplitOptions.RemoveEmptyEntries)[0];
            return Uri.TryCreate(first.Replace("://+", "://localhost").Replace("://*", "://localhost"), UriKind.Absolute, out var uri)
                ? uri.Port : 5100;
        }

        /// <summary>
        /// Returns the absolute directory that holds the store's licence file, so the customer key
        /// store and the runtime identity sit beside the licence.
        /// </summary>
        private static string LicenseDirectory(IServiceProvider services) =>
            Path.GetDirectoryName(Path.GetFullPath(services.GetRequiredService<LicenseStore>().LicensePath))!;

        /// <summary>
        /// Redirects come back as responses instead of being followed. Each call builds its own
        /// handler and client; since the callers are singleton factories, this happens once per
        /// portal client.
        /// </summary>
        private static HttpClient PortalClient(Uri baseAddress, TimeSpan timeout) =>
            new(new SocketsHttpHandler { AllowAutoRedirect = false }) { BaseAddress = baseAddress, Timeout = timeout };

        private static int ListenerPort(IServiceProvider services)
        {
            // Takes the first address whose parsed port is positive, rewriting wildcard hosts the
            // same way ConfiguredPort does.
            var addresses = services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
            foreach (var address in addresses ?? Array.Empty<string>())
            {
                if (Uri.TryCreate(address.Replace("://+", "://localhost").Replace("://*", "://localhost"), UriKind.Absolute, out var uri)
                    && uri.Port > 0)
                    return uri.Port;
            }
            // Reached when no address yields a port; MapLicensing catches this exception type and
            // logs it.
            throw new InvalidOperationException("The gateway is not listening yet.");
        }
    }
}
