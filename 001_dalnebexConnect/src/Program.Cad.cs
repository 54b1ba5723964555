using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.CadLive;
using dalnebex.Connect.Protocols.SolidCraft;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>CAD live sync: SolidCraft (with its launcher; starting SolidCraft.exe is Windows-only) and CadLive,
        /// both driven by their bridge modules "solidCraft" and "cadLive".</summary>
        internal static void AddCad(WebApplicationBuilder builder)
        {
            var services = builder.Services;
            services.AddSingleton<ISolidCraftProcessHost, SolidCraftProcessHost>();
            services.AddSingleton(sp => new SolidCraftAppLauncher(sp.GetRequiredService<ISolidCraftProcessHost>(),
                sp.GetRequiredService<ILogger<SolidCraftAppLauncher>>()));
            services.AddSingleton(sp => new SolidCraftSyncService(sp.GetRequiredService<WebViewerBridge>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<SolidCraftAppLauncher>(),
                sp.GetRequiredService<ILogger<SolidCraftSyncService>>()));
            // CadLive depends on the SolidCraft sync service, so both resolve the same SolidCraft
            // singleton.
            services.AddSingleton(sp => new CadLiveSyncService(sp.GetRequiredService<WebViewerBridge>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<SolidCraftSyncService>(),
                sp.GetRequiredService<ILogger<CadLiveSyncService>>()));
            // Registering the singletons as hosted services makes the running instances the ones
            // other code resolves. Hosted services start in registration order, SolidCraft before
            // CadLive.
            services.AddHostedService(sp => sp.GetRequiredService<SolidCraftSyncService>());
            services.AddHostedService(sp => sp.GetRequiredService<CadLiveSyncService>());
        }

        /// <summary>Both services register their bridge handlers when built: build them before the first tab connects.</summary>
        internal static void MapCad(WebApplication app)
        {
            // The results are discarded; resolving them only triggers the constructors that
            // register the bridge handlers.
            app.Services.GetRequiredService<SolidCraftSyncService>();
            app.Services.GetRequiredService<CadLiveSyncService>();
        }
    }
}
