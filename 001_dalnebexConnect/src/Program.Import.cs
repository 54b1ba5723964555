/*
 * Registers and maps STEP and JT import. When the assembly carries embedded converter tools,
 * AddImport extracts them under the configured root and writes each extracted folder into the
 * builder's configuration, which the conversion services later receive as IConfiguration. Both
 * conversion services share one throttle built from the STEP options. MapImport adds the endpoint
 * groups and serves each service's converted files from its cache folder, by bare file name only.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// STEP and JT import: the converter tools the build carries (extracted once, their folders set as
        /// <c>ConverterTools:&lt;tool&gt;</c>), the options, rate limiters, the shared conversion throttle and the
        /// conversion services.
        /// </summary>
        internal static void AddImport(WebApplicationBuilder builder)
        {
            var assembly = typeof(Program).Assembly;
            if (ConverterTools.HasEmbeddedTools(assembly))
            {
                var version = assembly.GetName().Version?.ToString() ?? "0.0.0.0";
                // Only tools whose state has a directory get a ConverterTools key. Setting it
                // here, before Build, puts it in the configuration the conversion services read.
                foreach (var state in ConverterTools.ExtractEmbedded(assembly, ConverterTools.ResolveRoot(builder.Configuration), version))
                    if (state.Directory is not null)
                        builder.Configuration[ConverterTools.DirectoryKey(state.Name)] = state.Directory;
            }

            var services = builder.Services;
            services.AddSingleton(sp => StepImportOptions.From(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => JtImportOptions.From(sp.GetRequiredService<IConfiguration>()));
            services.AddSingleton(sp => new StepImportRateLimiter(sp.GetRequiredService<StepImportOptions>()));
            services.AddSingleton(sp => new JtImportRateLimiter(sp.GetRequiredService<JtImportOptions>()));
            // A single throttle, sized from the STEP options, is injected into both conversion
            // services below, so STEP and JT conversions draw from the same limit.
            services.AddSingleton(sp => new CadConversionThrottle(sp.GetRequiredService<StepImportOptions>()));
            services.AddSingleton(sp => new StepConversionService(sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<CadConversionThrottle>(), sp.GetRequiredService<ILogger<StepConversionService>>()));
            services.AddSingleton(sp => new JtConversionService(sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<CadConversionThrottle>(), sp.GetRequiredService<ILogger<JtConversionService>>()));
        }

        /// <summary>The STEP and JT import groups and the converted models below <c>/files/step-import/</c> and
        /// <c>/files/jt-import/</c> (read from the services' cache folders, which are made on first use).</summary>
        internal static void MapImport(WebApplication app)
        {
            app.MapStepImportEndpoints();
            app.MapJtImportEndpoints();
            app.MapGet("/files/" + StepConversionService.ResultPrefix + "{name}", (string name, StepConversionService service) =>
                ConvertedModel(service.CacheDir, name, "application/octet-stream"));
            app.MapGet("/files/" + JtConversionService.ResultPrefix + "{name}", (string name, JtConversionService service) =>
                ConvertedModel(service.CacheDir, name, "model/gltf-binary"));
        }

        /// <summary>
        /// Only a bare file name that exists in the cache folder is served. For sub/a.glb,
        /// GetFileName returns a.glb, which differs from the name, and names such as .. or .x start
        /// with a dot; all of these get 404.
        /// </summary>
        private static IResult ConvertedModel(string cacheDir, string name, string contentType) =>
            Path.GetFileName(name) == name && !name.StartsWith('.') && File.Exists(Path.Combine(cacheDir, name))
                ? Results.File(Path.Combine(cacheDir, name), contentType)
                : Results.NotFound();
    }
}
