/*
 * Starts the tray UI on its own background STA thread, which resolves the host's services, gives
 * the bridge pairing service a dialog-based prompter, builds the tray icon and runs a Windows
 * Forms message loop until the host begins stopping. Each pairing question opens a Yes/No box on a
 * separate short-lived STA thread and reports Allow or Deny through the callback the pairing
 * service passes in. The prompter is attached before the loop starts and detached after it ends,
 * so pairing dialogs appear only while the tray runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using dalnebex.Connect.Api;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect
{
    /// <summary>Windows flavour only (net10.0-windows): the tray icon on its own STA message loop.</summary>
    public partial class Program
    {
        /// <summary>
        /// Runs the tray with the host's services until the host stops (Exit in the menu stops the host). The
        /// pairing dialogs of the bridge appear from the tray for as long as it runs.
        /// </summary>
        internal static void RunTray(WebApplication app)
        {
            // These lookups run on the calling thread before the UI thread exists, so a missing
            // registration throws from RunTray itself rather than on the tray thread.
            var sp = app.Services;
            var configuration = sp.GetRequiredService<IConfiguration>();
            var lifetime = sp.GetRequiredService<IHostApplicationLifetime>();
            var web = sp.GetRequiredService<WebRuntimeInfo>();
            var configStore = sp.GetRequiredService<ConfigStore>();
            var pairing = sp.GetRequiredService<BridgePairingService>();
            // Windows Forms needs a single-threaded apartment and a message loop on the thread
            // that creates its controls, so the tray gets its own thread instead of borrowing the
            // caller's.
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                var prompter = new TrayPairingPrompter();
                // Attached before the tray is built, so a pairing request that arrives while the
                // tray is being constructed already gets a dialog.
                pairing.AttachPrompter(prompter);
                using var tray = new TrayIcon(lifetime, sp.GetRequiredService<SignalStore>(), sp.GetRequiredService<LicenseService>(),
                    sp.GetRequiredService<WebSocketBridge>(), ConfiguredPort(configuration), web.Mode == WebHostMode.Embedded,
                    web.Selection.RemoteUrl, web.Layout.DataRoot, sp.GetRequiredService<DiagnosisOptions>(),
                    sp.GetRequiredService<VectorIndex>(), sp.GetRequiredService<PdfIngestionService>(),
                    Path.Combine(app.Environment.ContentRootPath, "appsettings.json"), configStore,
                    sp.GetRequiredService<StepConversionService>(), sp.GetService<IRerankProvider>(),
                    sp.GetServices<IDiagnosisChatProvider>(), configStore.Config.McpEnabled, sp.GetService<McpToolProxy>(),
                    Update.UpdateHelper.PlatformRestartCoordinator(), webRuntime: web,
                    devServer: sp.GetService<DevServerSupervisor>(), logBuffer: sp.GetRequiredService<LogBuffer>(),
                    showWelcome: () => MessageBox.Show(FirstRunPlan.WelcomeText(FirstRunOffer(app)), ProductInfo.SplashTitle),
                    devApiKey: configuration[ConnectSettings.DevApiKey], apiKey: configuration[ConnectSettings.ApiKey],
                    serverAddresses: () => app.Urls, bridgePairing: pairing, originPolicy: sp.GetService<OriginPolicy>(),
                    buildDiagnosticsBundle: minutes => DiagnosticsBundle.BuildMergedBundle(sp, minutes, null, DateTimeOffset.UtcNow),
                    viewerService: sp.GetService<ViewerServiceSupervisor>());
                // Any host shutdown, including Exit in the menu, calls Application.Exit and ends
                // the loop below; the registration is disposed when the lambda's scope ends.
                using var stopping = lifetime.ApplicationStopping.Register(Application.Exit);
                // Blocks this thread, pumping messages, until Application.Exit is called.
                Application.Run();
                // Runs after the loop returns and before the tray icon is disposed at the end of
                // the scope, so no new prompts reach a closing tray.
                pairing.DetachPrompter(prompter);
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive after the host has stopped.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>The pairing question of a new bridge origin as a Yes/No dialog (the service times out an unanswered one).</summary>
        private sealed class TrayPairingPrompter : IBridgePairingPrompter
        {
            public void Prompt(string origin, Action<BridgePairingDecision> onDecision)
            {
                // Each prompt runs on its own thread, so Prompt returns at once and the modal box
                // blocks neither the caller nor the tray loop; Button2 (No) is the default, so
                // pressing Enter denies.
                var thread = new Thread(() => onDecision(MessageBox.Show(
                    $"The web page at\n\n  {origin}\n\nasks to connect to this dalnebex.Connect. Allow it?",
                    "dalnebex.Connect pairing", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes ? BridgePairingDecision.Allow : BridgePairingDecision.Deny));
                // MessageBox needs an STA thread, as the tray thread does.
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
