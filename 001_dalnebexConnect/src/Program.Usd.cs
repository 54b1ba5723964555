/*
 * Registers the SimReady asset library and USD-to-GLB conversion services as singletons, then maps
 * their routes and a static file endpoint for converted models. Import options come from
 * configuration rooted at the resolved data root; the package fetcher, conversion cache and rate
 * limiter take these options, and the conversion service combines the cache, fetcher and converter
 * locator. The conversion cache's directory is exactly what the static file endpoint serves.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>SimReady asset library and USD→GLB conversion: options, dataset hub fetcher, index, converter, jobs.</summary>
        private static void AddUsd(WebApplicationBuilder builder)
        {
            var services = builder.Services;
            // Options are built from configuration together with the resolved data root, and every
            // component below that takes options shares this one instance.
            services.AddSingleton(sp => UsdImportOptions.From(sp.GetRequiredService<IConfiguration>(),
                PlatformPaths.ResolveDataRoot(sp.GetRequiredService<IConfiguration>())));
            // The hub URL is read raw from UsdImport:HubUrl and is null when that key is absent.
            services.AddSingleton(sp => new SimReadyPackageFetcher(sp.GetRequiredService<UsdImportOptions>(),
                sp.GetRequiredService<IConfiguration>()["UsdImport:HubUrl"]));
            services.AddSingleton(sp => new SimReadyIndexService(sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<SimReadyPackageFetcher>()));
            services.AddSingleton(sp => new UsdConverterLocator(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new UsdConversionCache(sp.GetRequiredService<UsdImportOptions>()));
            services.AddSingleton(sp => new UsdConversionService(sp.GetRequiredService<UsdConversionCache>(),
                sp.GetRequiredService<SimReadyPackageFetcher>(), sp.GetRequiredService<UsdConverterLocator>(),
                sp.GetRequiredService<ILogger<UsdConversionService>>()));
            services.AddSingleton(sp => new SimReadyRateLimiter(sp.GetRequiredService<UsdImportOptions>()));
        }

        /// <summary>The SimReady routes, and the converted models under the URL the conversions answer with.</summary>
        private static void MapUsd(WebApplication app)
        {
            app.MapSimReadyEndpoints();
            // Files in the conversion cache directory are served under /usd-import/conversions;
            // .glb is mapped explicitly so converted models go out as model/gltf-binary, and
            // resolving the cache here creates it at startup.
            app.UseStaticFiles(new StaticFileOptions
            {
                RequestPath = "/usd-import/conversions",
                FileProvider = new PhysicalFileProvider(app.Services.GetRequiredService<UsdConversionCache>().CacheDir),
                ContentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider { Mappings = { [".glb"] = "model/gltf-binary" } },
            });
        }
    }
}
