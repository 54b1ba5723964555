/*
 * Keeps the running Connect host in the Windows notification area: an icon whose tooltip a
 * two-second UI timer refreshes, and whose context menu recomputes its status lines, dots and
 * enabled flags from live services each time it opens. The constructor captures the UI
 * synchronization context. Slow or background work runs on Task.Run and reports back through Post
 * or PostUi, so balloons and dialogs touch the NotifyIcon on its own thread. That work includes
 * settings writes, dev-server commands, indexing and key minting. Most setting changes take effect
 * through RestartServer, which schedules a detached relaunch and then stops the host.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Extensions.Hosting;
using dalnebex.Connect.Api.Mcp;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Security;
using dalnebex.Connect.Update;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect;

/// <summary>
/// Owns one NotifyIcon and the UI timer that drives it; every other member either feeds the menu
/// built once in BuildMenu or runs an action started from it. Construct it on the thread that pumps
/// Windows messages, because that thread's context is captured for all later UI work.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Created in the constructor with its menu already attached; balloons, tooltip and visibility
    /// changes go through it, and the posted callbacks keep that work on the captured UI thread.
    /// </summary>
    private readonly NotifyIcon _notifyIcon;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly SignalStore _store;
    private readonly LicenseService _licenseService;
    private readonly ConfigStore _configStore;
    private readonly WebSocketBridge _bridge;
    /// <summary>
    /// Local HTTP port of this process; used for the tooltip, the MCP endpoint text, the loopback
    /// /diagnose test call, the connect host line and browser URLs.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// True when the viewer is served by this process; it picks the double-click target, the
    /// embedded-mode running flag and the legacy web status used when no runtime info was resolved.
    /// </summary>
    private readonly bool _webEmbedded;
    /// <summary>
    /// Consulted only when _webRuntime is null: a non-empty value makes the web line probe it for
    /// reachability and the headline mode Remote.
    /// </summary>
    private readonly string? _externalWebUrl;
    private readonly string _dataDir;
    private readonly DiagnosisOptions _diagnosis;
    private readonly VectorIndex _vectorIndex;
    private readonly PdfIngestionService _ingestion;
    private readonly string _appSettingsPath;
    private readonly StepConversionService _stepConversion;
    private readonly IRerankProvider? _rerankProvider;
    /// <summary>
    /// Chat backends by name, so ResolveDiagnosisState can find "requesty" and "claude-cli"
    /// whatever casing the provider reports.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IDiagnosisChatProvider> _chatProviders;
    /// <summary>
    /// The MCP state this process started with. The menu compares it with the persisted McpEnabled
    /// value to show "restart pending", and it gates Copy URL, write tools and bridge pairing for
    /// the running session.
    /// </summary>
    private readonly bool _mcpEnabled;
    private readonly McpToolProxy? _mcpProxy;
    /// <summary>
    /// Never null after construction; RestartServer depends on it.
    /// </summary>
    private readonly IRestartCoordinator _restartCoordinator;
    /// <summary>
    /// Resolved web-host information (mode + paths). Null when no web host was resolved.
    /// </summary>
    private readonly WebRuntimeInfo? _webRuntime;
    /// <summary>The Connect-owned dev server; null outside developer mode / when disabled.</summary>
    private readonly DevServerSupervisor? _devServer;
    /// <summary>The viewer service supervisor; null when not available.</summary>
    private readonly ViewerServiceSupervisor? _viewerService;
    /// <summary>The Connect log ring buffer, for "Show dev server log".</summary>
    private readonly LogBuffer? _logBuffer;
    /// <summary>
    /// Builds the diagnostics archive. Null only in legacy direct construction; the save action then
    /// falls back to a ZIP built from the log ring and version information.
    /// </summary>
    private readonly Func<int, byte[]>? _buildDiagnosticsBundle;
    /// <summary>
    /// The project offers for this installation. Empty means no menu item.
    /// </summary>
    private readonly WebProjectOfferState? _projectOffers;
    /// <summary>
    /// Set on the tick that shows the offer balloon, so later ticks skip it for the rest of the
    /// process.
    /// </summary>
    private bool _projectOfferNoticeShown;
    /// <summary>
    /// Optional callback behind "Show welcome window"; without it the item is not added.
    /// </summary>
    private readonly Action? _showWelcome;
    /// <summary>
    /// Optional callback behind "Customer setup (advanced)"; without it the item is not added.
    /// </summary>
    private readonly Action? _showCustomerSetup;

    /// <summary>Why remote clients are being refused, or null.</summary>
    private readonly string? _accessRuleNotice;
    /// <summary>
    /// The developer API key. Updated when the tray mints one.
    /// </summary>
    private string? _devApiKey;
    /// <summary>
    /// Set before the balloon is attempted, so even a failed ShowBalloonTip is not retried on the
    /// next tick.
    /// </summary>
    private bool _accessRuleNoticeShown;
    /// <summary>
    /// The API key used for the remote HMI link; minted on demand when none exists.
    /// </summary>
    private readonly string? _apiKey;
    /// <summary>The bound HTTP addresses this process serves — drives the handoff link.</summary>
    private readonly Func<IEnumerable<string>>? _serverAddresses;
    /// <summary>The armed-remote advisory to surface in the details menu, or null.</summary>
    private readonly string? _remoteAccessArmedNotice;
    /// <summary>
    /// The context current when the tray was constructed; null means no UI context existed, and
    /// Post and PostUi then run actions inline on whatever thread calls them.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// A Windows Forms timer, so its Tick handler runs on the UI thread and can touch the
    /// NotifyIcon directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Volatile because IndexDocsNow sets it on the UI thread and clears it on a pool thread, while
    /// the menu's Opening handler reads it to disable and relabel the index item.
    /// </summary>
    private volatile bool _indexing;
    /// <summary>
    /// Same pattern as _indexing for the test AI query: set before the background query starts,
    /// cleared in its finally block, read on each menu opening.
    /// </summary>
    private volatile bool _queryRunning;
    /// <summary>
    /// Number of STEP conversions in flight; changed only with Interlocked from conversion events
    /// and read with Volatile in UpdateTooltip.
    /// </summary>
    private int _activeConversions;
    /// <summary>
    /// Optional; without it the paired-bridge-origin submenu stays hidden and its refresh returns
    /// empty.
    /// </summary>
    private readonly BridgePairingService? _bridgePairing;
    /// <summary>
    /// Optional; without it the allowed-browser-origin submenu stays hidden and the add and remove
    /// actions return at once.
    /// </summary>
    private readonly OriginPolicy? _originPolicy;

    /// <summary>
    /// Only the first fourteen parameters are required. A null optional argument leaves its feature
    /// hidden, disabled or on a fallback path, as each member below handles it.
    /// </summary>
    public TrayIcon(
        IHostApplicationLifetime lifetime,
        SignalStore store,
        LicenseService licenseService,
        WebSocketBridge bridge,
        int port,
        bool webEmbedded,
        string? externalWebUrl,
        string dataDir,
        DiagnosisOptions diagnosis,
        VectorIndex vectorIndex,
        PdfIngestionService ingestion,
        string appSettingsPath,
        ConfigStore configStore,
        StepConversionService stepConversion,
        IRerankProvider? rerankProvider = null,
        IEnumerable<IDiagnosisChatProvider>? chatProviders = null,
        bool mcpEnabled = false,
        McpToolProxy? mcpProxy = null,
        IRestartCoordinator? restartCoordinator = null,
        string? accessRuleNotice = null,
        WebRuntimeInfo? webRuntime = null,
        DevServerSupervisor? devServer = null,
        LogBuffer? logBuffer = null,
        Action? showWelcome = null,
        string? devApiKey = null,
        WebProjectOfferState? projectOffers = null,
        string? apiKey = null,
        Func<IEnumerable<string>>? serverAddresses = null,
        string? remoteAccessArmedNotice = null,
        BridgePairingService? bridgePairing = null,
        OriginPolicy? originPolicy = null,
        Func<int, byte[]>? buildDiagnosticsBundle = null,
        ViewerServiceSupervisor? viewerService = null,
        Action? showCustomerSetup = null)
    {
        _showCustomerSetup = showCustomerSetup;
        _viewerService = viewerService;
        _buildDiagnosticsBundle = buildDiagnosticsBundle;
        _originPolicy = originPolicy;
        _bridgePairing = bridgePairing;
        _projectOffers = projectOffers;
        _devApiKey = devApiKey;
        _apiKey = apiKey;
        _serverAddresses = serverAddresses;
        _remoteAccessArmedNotice = remoteAccessArmedNotice;
        _showWelcome = showWelcome;
        _webRuntime = webRuntime;
        _devServer = devServer;
        _logBuffer = logBuffer;
        // Falls back to the Windows coordinator so RestartServer always has a coordinator to
        // schedule the relaunch with.
        _restartCoordinator = restartCoordinator ?? new WindowsRestartCoordinator();
        _accessRuleNotice = accessRuleNotice;
        _mcpEnabled = mcpEnabled;
        _mcpProxy = mcpProxy;
        _rerankProvider = rerankProvider;
        // Keyed by provider name, case-insensitively.
        _chatProviders = (chatProviders ?? []).ToDictionary(provider => provider.Name, StringComparer.OrdinalIgnoreCase);
        _lifetime = lifetime;
        _store = store;
        _licenseService = licenseService;
        _configStore = configStore;
        _bridge = bridge;
        _port = port;
        _webEmbedded = webEmbedded;
        _externalWebUrl = externalWebUrl;
        _dataDir = dataDir;
        _diagnosis = diagnosis;
        _vectorIndex = vectorIndex;
        _ingestion = ingestion;
        _appSettingsPath = appSettingsPath;
        _stepConversion = stepConversion;
        // Captured before any event is subscribed, because conversion events and task callbacks
        // post through it. On a thread without a Windows Forms context it is null, and posted
        // actions then run inline.
        _uiContext = SynchronizationContext.Current;

        // Uses the embedded app.ico when one is found, otherwise the stock application icon.
        var icon = LoadEmbeddedIcon();
        // The menu is built once here; its Opening handler, not a rebuild, keeps the items
        // current.
        _notifyIcon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "dalnebex.Connect",
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };
        // Double-click opens the root when the viewer is bundled in this process, otherwise the
        // /viewer path, both on this process's port through OpenBrowser.
        _notifyIcon.DoubleClick += (_, _) => OpenBrowser(_webEmbedded ? "/" : "/viewer");

        // These events can fire on background threads; the handlers only touch the counter
        // directly and marshal every UI change through Post.
        _stepConversion.ConversionStarted += OnConversionStarted;
        _stepConversion.ConversionFinished += OnConversionFinished;

        // Every 2000 ms the tick refreshes the tooltip and gives each once-per-process notice a
        // chance, so notices appear on the first tick rather than while the icon is still being
        // created.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) =>
        {
            UpdateTooltip();
            ShowAccessRuleNoticeOnce();
            ShowProjectOfferNoticeOnce();
        };
        _timer.Start();
        // Fills the tooltip immediately instead of leaving the plain title until the first tick.
        UpdateTooltip();
    }

    /// <summary>
    /// "Save Diagnostics...": asks for a target file, writes the bundle (or the log+versions
    /// fallback ZIP) and reveals the file in Explorer.
    /// </summary>
    private async void SaveDiagnostics(object? sender, EventArgs args)
    {
        // SaveDiagnostics is async void because it is a menu Click handler; this catch keeps any
        // exception that escapes the helper from being rethrown on the UI context. The lambdas
        // below supply the real dialog, writer, Explorer reveal and error box.
        try
        {
            await SaveDiagnosticsAsync(
                () =>
                {
                    // choosePath runs synchronously before the first await, so this dialog opens
                    // on the UI thread; the suggested file name comes from the current UTC time.
                    using var dialog = new SaveFileDialog
                    {
                        Filter = "ZIP archive (*.zip)|*.zip",
                        FileName = DiagnosticsBundle.DefaultMergedFileName(DateTimeOffset.UtcNow),
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        DefaultExt = "zip",
                        AddExtension = true,
                    };
                    // Any result other than OK returns null, which makes SaveDiagnosticsAsync stop
                    // without writing or revealing anything.
                    return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
                },
                path =>
                {
                    // Prefers the injected bundle builder, called with 15, and writes the returned
                    // bytes in a single call.
                    if (_buildDiagnosticsBundle is not null)
                    {
                        File.WriteAllBytes(path, _buildDiagnosticsBundle(15));
                        return;
                    }

                    // Fallback when no builder was injected: a ZIP with the whole log ring, the
                    // informational version or "unknown", OS description, uptime, machine name,
                    // current time, license status and data directory.
                    using var stream = File.Create(path);
                    using var process = Process.GetCurrentProcess();
                    // Uptime is now minus the process start converted to UTC; a process started 90
                    // seconds ago reports about 00:01:30. A missing log buffer contributes an
                    // empty entry list.
                    DiagnosticsBundle.WriteZip(stream, new DiagnosticsBundleInput(
                        _logBuffer?.Snapshot(0, int.MaxValue, null, null) ?? Array.Empty<LogEntry>(),
                        typeof(TrayIcon).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown",
                        RuntimeInformation.OSDescription,
                        DateTime.UtcNow - process.StartTime.ToUniversalTime(),
                        Environment.MachineName,
                        DateTimeOffset.UtcNow,
                        _licenseService.GetStatus(_store.AdmittedCount),
                        _dataDir));
                },
                path => Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }),
                ex => MessageBox.Show("Could not save diagnostics: " + ex.Message, "Save Diagnostics",
                    MessageBoxButtons.OK, MessageBoxIcon.Error));
        }
        catch { }
    }

    /// <summary>
    /// Diagnostics save: choose a path, write the bundle off the tray thread and only then reveal
    /// the file. A failure is reported through <paramref name="showError"/> and nothing is revealed.
    /// Choice, write, file-reveal and error are injectable so the policy is testable without dialogs.
    /// </summary>
    internal static async Task SaveDiagnosticsAsync(
        Func<string?> choosePath,
        Action<string> writeBundle,
        Action<string> showFile,
        Action<Exception> showError)
    {
        // Declared outside the try so the reveal step after it can use the chosen path.
        string? path;
        try
        {
            // Called on the caller's thread before any await, so a UI caller can show a modal
            // dialog here; an exception from the choice is reported exactly like a write failure.
            path = choosePath();
            if (path is null) return; // cancel: no archive, nothing opened
            // The await resumes on the caller's context, so showError and showFile run back on the
            // UI thread when this was started from it.
            await Task.Run(() => writeBundle(path)); // bundle+ZIP+write off the tray thread
        }
        catch (Exception ex)
        {
            // Reached for a failed choice or a failed write; returning here skips the reveal, so
            // Explorer is never opened on a failed save.
            showError(ex);
            return;
        }
        // Runs only after a successful write; a failure to open Explorer does not turn a saved
        // archive into an error.
        try { showFile(path); }
        catch { /* the archive is saved; a reveal glitch is ignored */ }
    }

    /// <summary>A viewer-service failure reaches the customer too, with the secret redactor applied.</summary>
    private static void ShowViewerServiceError(Exception exception)
        => MessageBox.Show(
            SecretRedactor.Redact(exception.Message),
            "dalnebex.Viewer",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Counts the conversion before posting, so the tooltip refresh that follows already includes
    /// it.
    /// </summary>
    private void OnConversionStarted()
    {
        Interlocked.Increment(ref _activeConversions);
        Post(() =>
        {
            UpdateTooltip();
            // The balloon call sits in its own try so a shell notification failure cannot break
            // the posted callback after the tooltip is refreshed.
            try { _notifyIcon.ShowBalloonTip(4000, "Dalnebex MCP", "Converting STEP to GLB…", ToolTipIcon.Info); } catch { }
        });
    }

    /// <summary>The customer needs to know a viewer model failed to convert in the background.</summary>
    private void OnConversionFinished(bool success)
    {
        // Decrements whatever the outcome; success only selects the balloon text, icon and
        // duration, 3 seconds info or 5 seconds warning.
        Interlocked.Decrement(ref _activeConversions);
        Post(() =>
        {
            UpdateTooltip();
            try
            {
                if (success)
                    _notifyIcon.ShowBalloonTip(3000, "Dalnebex MCP", "STEP conversion finished.", ToolTipIcon.Info);
                else
                    _notifyIcon.ShowBalloonTip(5000, "Dalnebex MCP", "STEP conversion failed — open the log for details.", ToolTipIcon.Warning);
            }
            catch { }
        });
    }

    /// <summary>
    /// Tells the customer once per process why their remote clients are being refused.
    /// Surfaced on the first timer tick rather than during construction.
    /// </summary>
    private void ShowAccessRuleNoticeOnce()
    {
        // A null notice means nothing to report; the shown flag makes this a one-shot per process.
        if (_accessRuleNotice is null || _accessRuleNoticeShown) return;
        _accessRuleNoticeShown = true;
        try { _notifyIcon.ShowBalloonTip(15000, "Access blocked", _accessRuleNotice, ToolTipIcon.Warning); } catch { }
    }

    /// <summary>
    /// One balloon per process when project offers exist.
    /// </summary>
    private void ShowProjectOfferNoticeOnce()
    {
        // The property pattern both guards against a null offer state and binds it, so the balloon
        // fires only when HasOffer is true.
        if (_projectOfferNoticeShown || _projectOffers is not { HasOffer: true } offers) return;
        _projectOfferNoticeShown = true;
        // WebTrayText builds the title and body from all current offers together, giving one
        // balloon rather than one per offer.
        var (title, message) = WebTrayText.ForProjectOfferBalloon(offers.Offers);
        try { _notifyIcon.ShowBalloonTip(15000, title, message, ToolTipIcon.Info); } catch { }
    }

    /// <summary>
    /// Runs a UI update on the tray's own thread. Conversion events fire on background tasks and
    /// NotifyIcon is apartment-affine. Runs inline when no synchronization context was captured.
    /// </summary>
    private void Post(Action action)
    {
        // Returns immediately; the action runs later on the UI thread's message loop. Without a
        // context it runs synchronously on the current thread.
        if (_uiContext is not null) _uiContext.Post(_ => action(), null);
        else action();
    }

    /// <summary>
    /// Called from the constructor, every timer tick and each posted conversion callback, always on
    /// the UI thread.
    /// </summary>
    private void UpdateTooltip()
    {
        // Volatile read pairs with the Interlocked updates made by conversion events on other
        // threads.
        var conversions = Volatile.Read(ref _activeConversions);
        // Example: 0 conversions add nothing, 1 adds "Converting STEP…", 3 add "Converting STEP…
        // (3)"; a negative count is treated like zero.
        var conversionLine = conversions <= 0 ? ""
            : "\nConverting STEP…" + (conversions <= 1 ? "" : $" ({conversions})");
        // Signal and client counts are read live from the store and the bridge on every refresh.
        var text = $"dalnebex.Connect\nWeb: http://localhost:{_port}\nSignals: {_store.GetAllNames().Count}\nClients: {_bridge.ClientCount}"
                   + conversionLine;
        // NotifyIcon.Text is limited to 127 characters. Truncate before assignment so a long
        // text cannot throw at the Text setter.
        _notifyIcon.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>
    /// Status dots are drawn once for the type and shared by every menu item and every instance.
    /// </summary>
    private static readonly Image DotGreen = CreateDot(Color.FromArgb(46, 204, 64));
    private static readonly Image DotAmber = CreateDot(Color.FromArgb(240, 173, 78));
    private static readonly Image DotRed = CreateDot(Color.FromArgb(224, 75, 75));
    private static readonly Image DotGrey = CreateDot(Color.FromArgb(154, 154, 154));

    /// <summary>
    /// Builds the whole menu once. Fixed items are created here and captured by the Opening handler
    /// at the end, which rewrites their text, images, tags and enabled state each time the menu
    /// opens.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        // Health headline first, refreshed every time the menu opens.
        var headline = new ToolStripMenuItem("dalnebex.Connect — starting…") { Image = DotGrey };
        // The headline stays at index 0; RefreshProjectOffers inserts offer lines directly after
        // it.
        menu.Items.Add(headline);

        // Project-offer lines are inserted directly under the headline by RefreshProjectOffers.
        var projectOfferItems = new List<ToolStripMenuItem>();

        // Its Tag holds the viewer URL set on opening; until then, or when the web resolves to no
        // URL, a click does nothing.
        var openWeb = new ToolStripMenuItem("Open viewer in browser");
        openWeb.Click += (_, _) =>
        {
            if (openWeb.Tag is string url) OpenUrl(url);
        };
        menu.Items.Add(openWeb);
        menu.Items.Add(new ToolStripSeparator());

        // Offered only when a welcome callback was supplied.
        if (_showWelcome is not null)
        {
            menu.Items.Add(new ToolStripMenuItem("Show welcome window", null, (_, _) => _showWelcome())
            {
                ToolTipText = "Reopen the welcome window with the desktop viewer links."
            });
        }

        // SaveDiagnostics is wired directly as the Click handler.
        menu.Items.Add(new ToolStripMenuItem("Save Diagnostics...", null, SaveDiagnostics));

        // Opens the viewer URL with connectreport=1 in the query, which brings up the
        // diagnostics report.
        var reportProblem = new ToolStripMenuItem("Create report link for colleague", null, (_, _) =>
        {
            // Reads the same Tag as Open viewer, so it has no target, and is disabled, whenever no
            // viewer URL resolves.
            if (openWeb.Tag is not string url) return;
            var ub = new UriBuilder(url);
            // Keeps any existing query and appends the flag: "?a=1" becomes "a=1&connectreport=1";
            // an empty query becomes just "connectreport=1".
            ub.Query = string.IsNullOrEmpty(ub.Query)
                ? "connectreport=1"
                : ub.Query.TrimStart('?') + "&connectreport=1";
            OpenUrl(ub.Uri.AbsoluteUri);
        });
        menu.Items.Add(reportProblem);

        // Everything beyond the top-level actions lives under this submenu.
        var details = new ToolStripMenuItem("Show details") { ToolTipText = "Connection state, diagnosis, and self-update." };
        menu.Items.Add(details);
        menu.Items.Add(new ToolStripSeparator());

        // Goes through RestartServer, so a detached relaunch is scheduled before the host stops.
        menu.Items.Add(new ToolStripMenuItem("Restart Connect", null, (_, _) => RestartServer())
        {
            ToolTipText = "Stop Connect and start it again."
        });
        // Exit only stops the host; its text and tooltip are rewritten on each opening from the
        // dev-server status.
        var exitItem = new ToolStripMenuItem("Exit", null, (_, _) => _lifetime.StopApplication());
        menu.Items.Add(exitItem);

        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        var versionItem = new ToolStripMenuItem($"dalnebex.Connect v{version.Major}.{version.Minor}.{version.Build} (build {version.Revision})")
        {
            Enabled = false
        };
        details.DropDownItems.Add(versionItem);
        details.DropDownItems.Add(new ToolStripSeparator());
        // Never updated after this: the host line is a static green dot with the port.
        details.DropDownItems.Add(new ToolStripMenuItem($"Connect Host (port {_port})") { Image = DotGreen });

        // Remote-access notices become amber items whose tooltip and click both show the full
        // notice text.
        if (_accessRuleNotice is not null)
        {
            var accessItem = new ToolStripMenuItem("Remote access blocked…") { Image = DotAmber, ToolTipText = _accessRuleNotice };
            accessItem.Click += (_, _) => MessageBox.Show(_accessRuleNotice, "dalnebex.Connect access",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            details.DropDownItems.Add(accessItem);
        }

        // Same pattern for the armed-remote advisory, shown independently of the blocked notice.
        if (_remoteAccessArmedNotice is not null)
        {
            var armedItem = new ToolStripMenuItem("Remote access armed…") { Image = DotAmber, ToolTipText = _remoteAccessArmedNotice };
            armedItem.Click += (_, _) => MessageBox.Show(_remoteAccessArmedNotice, "dalnebex.Connect access",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            details.DropDownItems.Add(armedItem);
        }

        // ---- Web ----------------------------------------------------------------
        var webStatus = new ToolStripMenuItem("Web …");
        // Every dev-server action goes through CommandDevServer, which runs the supervisor call
        // off the UI thread.
        var devStart = new ToolStripMenuItem("Start dev server", null, (_, _) => CommandDevServer("start"));
        var devStop = new ToolStripMenuItem("Stop dev server", null, (_, _) => CommandDevServer("stop"));
        var devRestart = new ToolStripMenuItem("Restart dev server", null, (_, _) => CommandDevServer("restart"));
        var devLog = new ToolStripMenuItem("Show dev server log", null, (_, _) => ShowDevServerLog());
        // The remote-dev gate lives here because what it changes is what a remote browser
        // may do to this server.
        var devRemoteToggle = new ToolStripMenuItem("Allow remote dev access (restart required)");
        // Passes the inverse of the displayed check, which the Opening handler set from the
        // persisted flag and whether a developer key exists.
        devRemoteToggle.Click += (_, _) => SetDevRemoteAllowedFromTray(!devRemoteToggle.Checked);
        // The copied link embeds the developer key, which is why the tooltip asks to keep it
        // secret.
        var devAccessLink = new ToolStripMenuItem("Copy dev access link", null, (_, _) => CopyDevAccessLink())
        {
            ToolTipText = "Open this machine from another machine's browser for customer support. "
                          + "Keep the key secret — the link authenticates as dev on port 8080.",
        };
        // Hidden until RefreshProjectOffers finds items above it in the Web submenu.
        var projectOfferSeparator = new ToolStripSeparator { Visible = false };
        // Shown only while a project root or dev root is persisted in the app settings.
        var deliveredReset = new ToolStripMenuItem("Use delivered web version", null, (_, _) => UseDeliveredVersionFromTray())
        {
            Visible = false
        };
        // Text and tooltip for the folder picker come from WebTrayText.
        var pickerLine = WebTrayText.ForDevRootPicker();
        var devRootPicker = new ToolStripMenuItem(pickerLine.Text, null, (_, _) => PickDevRootFromTray())
        {
            ToolTipText = pickerLine.Tooltip
        };
        // Made visible by RefreshRecentDevRoots when the settings hold recent entries.
        var recentRoots = new ToolStripMenuItem("Recent project folders") { Visible = false };

        // Dev controls exist only with a supervisor; without one the Web submenu starts with the
        // remote HMI link.
        if (_devServer is not null)
        {
            webStatus.DropDownItems.Add(devStart);
            webStatus.DropDownItems.Add(devStop);
            webStatus.DropDownItems.Add(devRestart);
            webStatus.DropDownItems.Add(new ToolStripSeparator());
            webStatus.DropDownItems.Add(devLog);
            webStatus.DropDownItems.Add(new ToolStripSeparator());
            webStatus.DropDownItems.Add(devRemoteToggle);
            webStatus.DropDownItems.Add(devAccessLink);
        }
        var remoteLink = new ToolStripMenuItem("Copy remote HMI link",
            null, (_, _) => CopyRemoteHmiLink());
        // A separator only when dev items precede the link.
        if (webStatus.DropDownItems.Count > 0) webStatus.DropDownItems.Add(new ToolStripSeparator());
        webStatus.DropDownItems.Add(remoteLink);
        details.DropDownItems.Add(webStatus);

        // ---- Resolved web-host paths ---------------------------------------------
        var pathItems = new List<(string Key, ToolStripMenuItem Item)>();
        // Set only when runtime info exists; RefreshPathItems then shows or hides it.
        ToolStripMenuItem? devServerItem = null;
        // Without runtime info no path items are created, and the legacy "Open data folder" item
        // is added further down instead.
        if (_webRuntime is not null)
        {
            var viewerItem = new ToolStripMenuItem("Viewer - open in browser");
            viewerItem.Click += (_, _) => { if (viewerItem.Tag is string url) OpenUrl(url); };
            // Hidden and empty until RefreshPathItems supplies a line from the live supervisor;
            // the click copies whatever its Tag holds.
            var devItem = new ToolStripMenuItem("Dev server - copy address") { Visible = false }; // filled from the live supervisor
            devItem.Click += (_, _) => CopyToClipboard(devItem.Tag as string);
            // Guards PlaceAddresses so the two address items are added exactly once.
            var addressesPlaced = false;
            // Puts the viewer and dev-server items right after the api-health path when that entry
            // exists, or after all the path items otherwise.
            void PlaceAddresses()
            {
                if (addressesPlaced) return;
                details.DropDownItems.Add(viewerItem);
                details.DropDownItems.Add(devItem);
                addressesPlaced = true;
            }

            // The order of Paths() decides the order of the path items.
            foreach (var entry in _webRuntime.Paths())
            {
                // The viewer and dev server addresses get their own named items.
                if (entry.Key == "viewer" || entry.Key == "dev-server") continue;
                // Each item captures its key, not its entry, so OpenResolvedPath looks the path up
                // again on every click.
                var item = new ToolStripMenuItem(entry.Label + ": open");
                var key = entry.Key;
                item.Click += (_, _) => OpenResolvedPath(key);
                // The project-root entry goes into the Web submenu; every other entry goes into
                // Details.
                if (key == "project-root")
                {
                    // The project root sits under Web, below a separator.
                    if (webStatus.DropDownItems.Count > 0)
                    {
                        webStatus.DropDownItems.Add(new ToolStripSeparator());
                    }
                    webStatus.DropDownItems.Add(item);
                }
                else
                {
                    details.DropDownItems.Add(item);
                    if (key == "api-health") PlaceAddresses();
                }
                // Every created item is recorded with its key for RefreshPathItems.
                pathItems.Add((key, item));
            }
            // Does nothing if an api-health entry already placed the address items.
            PlaceAddresses();
            // A synthetic key that RefreshPathItems maps to the viewer URL rather than to a path
            // entry.
            pathItems.Add(("viewer-address", viewerItem));
            devServerItem = devItem;
        }
        // Added after the dev items and project root, so offers, picker, recent folders and reset
        // always end the Web submenu.
        webStatus.DropDownItems.Add(projectOfferSeparator);
        webStatus.DropDownItems.Add(devRootPicker);
        webStatus.DropDownItems.Add(recentRoots);
        webStatus.DropDownItems.Add(deliveredReset);

        // ---- MCP (Connect-owned) -------------------------------------------------------
        var mcpStatus = new ToolStripMenuItem("MCP (Connect)");
        // Viewer Service submenu: a disabled status line plus enable, start and stop, all
        // refreshed on opening.
        var viewerServiceMenu = new ToolStripMenuItem("Viewer Service");
        var viewerServiceStatus = new ToolStripMenuItem("viewerServiceStatus: starting...") { Enabled = false };
        var viewerServiceEnabled = new ToolStripMenuItem("Enabled on next Connect start") { CheckOnClick = false };
        // Flips the persisted flag, then immediately starts or stops the service when a supervisor
        // exists; any failure, including the settings write, is shown redacted.
        viewerServiceEnabled.Click += async (_, _) =>
        {
            try
            {
                // The new value comes from the persisted config, not from the item's check mark.
                var enabled = !_configStore.Config.ViewerService.Enabled;
                await _configStore.UpdateSettingsAsync(config => config.ViewerService.Enabled = enabled);
                if (_viewerService is not null)
                {
                    if (enabled) await _viewerService.StartOnRequestAsync();
                    else await _viewerService.StopOnRequestAsync();
                }
            }
            catch (Exception ex)
            {
                ShowViewerServiceError(ex);
            }
        };
        // Start and Stop do nothing without a supervisor; their enabled state follows the service
        // state on opening.
        var viewerServiceStart = new ToolStripMenuItem("Start", null, async (_, _) =>
        {
            try { if (_viewerService is not null) await _viewerService.StartOnRequestAsync(); }
            catch (Exception ex) { ShowViewerServiceError(ex); }
        });
        var viewerServiceStop = new ToolStripMenuItem("Stop", null, async (_, _) =>
        {
            try { if (_viewerService is not null) await _viewerService.StopOnRequestAsync(); }
            catch (Exception ex) { ShowViewerServiceError(ex); }
        });
        viewerServiceMenu.DropDownItems.AddRange(new ToolStripItem[]
            { viewerServiceStatus, viewerServiceEnabled, viewerServiceStart, viewerServiceStop });
        details.DropDownItems.Add(viewerServiceMenu);
        // Session = persisted on/off across restarts (mcpToggle); Allow writes = whether a session
        // may actually change things.
        var mcpToggle = new ToolStripMenuItem("Session enabled (restart required)");
        // The toggle target is the inverse of the persisted value; the running session keeps
        // _mcpEnabled until a restart.
        mcpToggle.Click += (_, _) => SetMcpEnabledFromTray(!_configStore.Config.McpEnabled);
        mcpStatus.DropDownItems.Add(mcpToggle);
        var mcpWriteToggle = new ToolStripMenuItem("Allow write tools");
        mcpWriteToggle.Click += (_, _) => SetMcpAllowWriteFromTray(!_configStore.Config.McpAllowWrite);
        mcpStatus.DropDownItems.Add(mcpWriteToggle);
        var aiPromptToggle = new ToolStripMenuItem("Allow AI prompt editing");
        aiPromptToggle.Click += (_, _) => SetAiPromptAllowedFromTray(!_configStore.Config.AiPromptAllowed);
        mcpStatus.DropDownItems.Add(aiPromptToggle);
        var localAgentsToggle = new ToolStripMenuItem("Always allow local AI agents (restart & propagates live)");
        localAgentsToggle.Click += (_, _) => SetAlwaysAllowLocalAgentsFromTray(!_configStore.Config.AlwaysAllowLocalAgents);
        mcpStatus.DropDownItems.Add(localAgentsToggle);
        var mcpCopy = new ToolStripMenuItem("Copy URL", null, (_, _) => CopyMcpEndpoint());
        mcpStatus.DropDownItems.Add(mcpCopy);

        // Hidden entirely without a pairing service.
        var bridgeOrigins = new ToolStripMenuItem("Paired bridge origins (Yaskawa / Staubli / Siemens)") { Visible = _bridgePairing is not null };
        // A placeholder so the submenu shows its arrow; RefreshBridgeOrigins replaces it on the
        // first DropDownOpening.
        bridgeOrigins.DropDownItems.Add(new ToolStripMenuItem("(none)") { Enabled = false });
        bridgeOrigins.DropDownOpening += (_, _) => RefreshBridgeOrigins(bridgeOrigins);
        mcpStatus.DropDownItems.Add(bridgeOrigins);
        details.DropDownItems.Add(mcpStatus);

        // Which browser origins may talk to Connect's HTTP API at all.
        var allowedOrigins = new ToolStripMenuItem("Allowed browser origins") { Visible = _originPolicy is not null };
        // Same placeholder-then-rebuild pattern as the bridge list; RefreshAllowedOrigins refills
        // it on every DropDownOpening.
        allowedOrigins.DropDownItems.Add(new ToolStripMenuItem("(none)") { Enabled = false });
        allowedOrigins.DropDownOpening += (_, _) => RefreshAllowedOrigins(allowedOrigins);
        details.DropDownItems.Add(allowedOrigins);

        // ---- Diagnosis (AI assistant) ----------------------------
        var diag = new ToolStripMenuItem("Diagnosis");
        // Opens the corpus folder of the selected provider, creating it first.
        diag.DropDownItems.Add("Open biomedical-knowledge folder…", null, (_, _) => OpenDocsFolder());
        var indexNow = new ToolStripMenuItem("Index documentation now", null, (_, _) => IndexDocsNow());
        diag.DropDownItems.Add(indexNow);
        var testQuery = new ToolStripMenuItem("Test AI query…", null, (_, _) => TestAiQuery());
        diag.DropDownItems.Add(testQuery);
        // Reranking status line, filled from the rerank provider on opening.
        var rerankStatus = new ToolStripMenuItem("Reranking");
        diag.DropDownItems.Add(rerankStatus);
        // Scaffolds missing Diagnosis and Dev sections into the file before opening it.
        diag.DropDownItems.Add("Edit configuration (appsettings.json)…", null, (_, _) => EditConfiguration());
        details.DropDownItems.Add(diag);

        // Hidden until a license status can be read and described.
        var licenseStatus = new ToolStripMenuItem { Visible = false };
        details.DropDownItems.Add(licenseStatus);
        if (_showCustomerSetup is not null)
        {
            details.DropDownItems.Add(new ToolStripMenuItem("Customer setup (advanced)", null, (_, _) => _showCustomerSetup()));
        }
        // The placeholder text is replaced on opening with live signal and client counts and a
        // coloured dot.
        var statusItem = new ToolStripMenuItem("Start / stop dev server…");
        details.DropDownItems.Add(statusItem);
        details.DropDownItems.Add(new ToolStripSeparator());
        // Always opens the /viewer path, independent of the resolved web mode.
        details.DropDownItems.Add("Open Connect in browser", null, (_, _) => OpenBrowser("/viewer"));
        var documentation = WebTrayText.ForDocumentation();
        // Clicking opens the documentation target supplied by WebTrayText.
        var documentationItem = new ToolStripMenuItem(documentation.Text, null, (_, _) => OpenUrl(documentation.ClickTarget))
        {
            ToolTipText = documentation.Tooltip
        };
        details.DropDownItems.Add(documentationItem);
        // Offered only when no runtime info was resolved.
        if (_webRuntime is null)
        {
            details.DropDownItems.Add("Open data folder", null, (_, _) => OpenDataFolder());
        }

        details.DropDownItems.Add(new ToolStripSeparator());
        // Its text and children are rebuilt on every opening by RebuildProfileMenu.
        var profileMenu = new ToolStripMenuItem("All profiles");
        details.DropDownItems.Add(profileMenu);
        // Runs on the UI thread right before the menu shows; every value read here is live. The
        // TCP probe inside ResolveWeb can hold the menu for up to 250 ms when a remote URL is
        // checked.
        menu.Opening += (_, _) =>
        {
            var clientCount = _bridge.ClientCount;
            var objectCount = _store.GetAllNames().Count;
            statusItem.Text = $"Signals: {objectCount}  |  Clients: {clientCount}";
            var interfacesConfigured = _configStore.Config.Interfaces.Count > 0;
            // Amber when interfaces are configured yet no signal exists, otherwise green with at
            // least one client, otherwise grey.
            statusItem.Image = interfacesConfigured && objectCount == 0
                ? DotAmber : clientCount > 0 ? DotGreen : DotGrey;
            // The tooltip explains only the amber case and is cleared otherwise.
            statusItem.ToolTipText = interfacesConfigured && objectCount == 0
                ? "EtherCAT driver installed but no signals are flowing. Check that the IOs server is running and networked to Connect."
                : null;

            // One call gives the text, the URL for Open viewer and the report link, and the
            // running flag used for the dot and the headline.
            var (webText, webUrl, webRunning) = ResolveWeb();
            webStatus.Text = webText;
            webStatus.Image = webRunning ? DotGreen : DotRed;
            openWeb.Enabled = webUrl is not null;
            reportProblem.Enabled = webUrl is not null;
            // The Tag carries the URL to both click handlers; a null URL also disables them above.
            openWeb.Tag = webUrl;

            var devStatus = _devServer?.Status;
            var viewerStatus = _viewerService?.Status;
            // Example: state "starting", not ready, no project, SimTime 2.5 and no reason give
            // "starting | 2.5s"; SimTime prints up to three decimals. No supervisor or status
            // reads "not started".
            viewerServiceStatus.Text = viewerStatus is not null
                ? $"{viewerStatus.State}{(viewerStatus.Ready ? " ready" : "")}{(viewerStatus.Project is null ? "" : $" | {viewerStatus.Project}")}{(viewerStatus.SimTime is { } simTime ? $" | {simTime:0.###}s" : "")}{(viewerStatus.Reason is null ? "" : $" | {viewerStatus.Reason}")}"
                : "Viewer Service: not started";
            viewerServiceEnabled.Checked = _configStore.Config.ViewerService.Enabled;
            // Enabling requires a supervisor that reports the feature as supported.
            viewerServiceEnabled.Enabled = _viewerService?.IsSupported ?? false;
            // Start is allowed only from stopped or failed; a null status or any other state
            // leaves it disabled.
            viewerServiceStart.Enabled = (_viewerService?.IsSupported ?? false)
                && viewerStatus?.State is "stopped" or "failed";
            // Stop is allowed in any active state; without a supervisor the status is null and
            // Stop stays disabled.
            viewerServiceStop.Enabled = viewerStatus?.State is "starting" or "ready" or "restarting" or "delayed";

            // Dev items are updated only when a supervisor exists, which is also the only case in
            // which they were added.
            if (devStatus is not null)
            {
                devStart.Enabled = devStatus.CanStart;
                devStop.Enabled = devStatus.CanStop;
                devRestart.Enabled = devStatus.CanRestart;
                // For a server started outside Connect, stop and restart explain that ownership in
                // their tooltip.
                var external = devStatus.Ownership == DevServerOwnership.External;
                devStop.ToolTipText = devRestart.ToolTipText = external ? "The dev server was started outside Connect." : null;
                devLog.Enabled = _logBuffer is not null;
                var apiKeyAvailable = !string.IsNullOrWhiteSpace(_devApiKey);
                // Checked only when a developer key exists and the persisted gate is on.
                devRemoteToggle.Checked = apiKeyAvailable && _configStore.Config.DevRemoteAllowed;
                devRemoteToggle.Text = apiKeyAvailable
                    ? "Allow remote dev access (restart required)"
                    : "Allow remote dev access — no dev key yet (use Copy dev access link)";
                // Without a key the tooltip warns that minting one here needs a restart.
                devRemoteToggle.ToolTipText = (apiKeyAvailable ? "" : "Minting a key here requires a restart. ")
                                              + "Required to drive this server from another machine's browser.";
            }

            // A null runtime counts as not in dev mode.
            var inDevMode = _webRuntime?.Mode == WebHostMode.Dev;
            remoteLink.Enabled = !inDevMode;
            remoteLink.Text = inDevMode ? "Copy remote HMI link (not available in dev mode)" : "Copy remote HMI link";
            remoteLink.ToolTipText = inDevMode
                ? null
                : "Copies a link with an API key that opens the HMI from another device.";
            // Path items and the dev-server address line are refreshed from runtime info.
            RefreshPathItems(pathItems, devServerItem);
            // Returns how many offer lines now sit under the headline; that count feeds the
            // headline below.
            var offerCount = RefreshProjectOffers(menu, headline, projectOfferItems, webStatus,
                projectOfferSeparator, deliveredReset, recentRoots);

            // The Exit wording depends on the dev-server status, which may be null.
            Apply(exitItem, WebTrayText.ForExit(devStatus));

            LicenseTrayDescription? license = null;
            // License reads are wrapped so any failure simply hides the license line.
            try { license = LicenseTrayStatus.Describe(_licenseService.GetStatus(_store.AdmittedCount), DateTimeOffset.UtcNow); }
            catch { /* never let a license read fail the tray */ }
            licenseStatus.Visible = license is not null;
            if (license is { } description)
            {
                licenseStatus.Text = description.Text;
                // Anything other than green or amber shows a red dot.
                licenseStatus.Image = description.Level switch
                {
                    LicenseTrayLevel.Green => DotGreen,
                    LicenseTrayLevel.Amber => DotAmber,
                    _ => DotRed,
                };
            }

            // License features gate the MCP, write-tool, AI prompt and diagnosis items; an
            // unlicensed item keeps its text with an "(agent license)" suffix.
            var mcpFeature = _licenseService.Features;
            // Uses the session flag and the live proxy state, not the persisted config.
            var (mcpText, mcpLive) = ResolveMcpState(
                _mcpEnabled, _mcpProxy?.TrayState(), _port);
            mcpStatus.Text = mcpText + (mcpFeature.Mcp ? "" : " (agent license)");
            mcpStatus.Image = mcpLive ? DotGreen : DotGrey;
            // The tooltip shows the endpoint only while MCP is live; otherwise it explains the off
            // state.
            mcpStatus.ToolTipText = !mcpLive
                ? "Replies to remote MCP clients with a normal error from this process. Tool calls take effect after restart.\n"
                  + "Read tools only. Enable write tools with allow_writes on consume/publish.\n"
                  + "Allow other Connect instances follows settings.json (next restart)."
                : $"Endpoint http://localhost:{_port}/mcp";
            var persistedEnabled = _configStore.Config.McpEnabled;
            mcpToggle.Checked = persistedEnabled;
            // Example: started with MCP off, then turned on in settings: the item is checked and
            // reads "restart pending" until a restart makes both values equal.
            mcpToggle.Text = persistedEnabled == _mcpEnabled
                ? "Session enabled (restart required)"
                : "Session enabled (restart pending)";
            mcpWriteToggle.Checked = _configStore.Config.McpAllowWrite;
            mcpToggle.Enabled = mcpFeature.Mcp;
            if (!mcpFeature.Mcp) mcpToggle.Text += " (agent license)";
            // Write tools can only be toggled while this session runs MCP and the license allows
            // it.
            mcpWriteToggle.Enabled = _mcpEnabled && mcpFeature.Mcp;
            mcpWriteToggle.Text = "Allow write tools" + (mcpFeature.Mcp ? "" : " (agent license)");
            mcpWriteToggle.ToolTipText = mcpWriteToggle.Checked
                ? "Remote sessions may call write tools after restart."
                : "Remote sessions stay read-only after restart, even if the MCP client tries writes.";
            aiPromptToggle.Enabled = mcpFeature.AiAssistant;
            aiPromptToggle.Text = "Allow AI prompt editing" + (mcpFeature.AiAssistant ? "" : " (agent license)");
            aiPromptToggle.Checked = _configStore.Config.AiPromptAllowed;
            localAgentsToggle.Checked = _configStore.Config.AlwaysAllowLocalAgents;
            aiPromptToggle.ToolTipText = aiPromptToggle.Checked
                ? "Remote sessions may call set_ai_prompt after restart (writes a prompt .md under your data dir)."
                : "Remote sessions cannot update the AI HMI assistant prompt until enabled and restarted.";
            // Copy URL and bridge pairing follow the running session, so a persisted-only change
            // does not enable them.
            mcpCopy.Enabled = _mcpEnabled;
            bridgeOrigins.Enabled = _mcpEnabled;
            bridgeOrigins.ToolTipText = _mcpEnabled
                ? "Bridges paired with this Connect; click one to remove it."
                : "Turn on Session enabled first — bridge pairing is not available.";
            {
                // Diagnosis values come from one ResolveDiagnosis call, so text, dot and index
                // item agree.
                var (diagText, diagEnabled, indexed, indexText) = ResolveDiagnosis();
                diag.Text = diagText + (mcpFeature.AiAssistant ? "" : " (agent license)");
                diag.Enabled = mcpFeature.AiAssistant;
                // Green when the chosen provider is ready, red when diagnosis is on but not
                // usable, grey when diagnosis is off.
                diag.Image = diagEnabled ? DotGreen : (_diagnosis.Enabled ? DotRed : DotGrey);
                // Indexing needs a usable provider and no running pass; while one runs the item
                // reads "Indexing…".
                indexNow.Enabled = indexed && !_indexing;
                indexNow.Text = _indexing ? "Indexing…" : indexText;
                testQuery.Enabled = mcpFeature.AiAssistant && diagEnabled && !_queryRunning;
                testQuery.Text = _queryRunning ? "Running query…" : "Test AI query…";
            }
            // A missing provider or a Disabled status reads as disabled; other statuses print in
            // lowercase with their detail, green only when Ready.
            if (_rerankProvider is null || _rerankProvider.Status == RerankStatus.Disabled)
            {
                rerankStatus.Text = "Reranking: disabled";
                rerankStatus.Image = DotGrey;
            }
            else
            {
                rerankStatus.Text = $"Reranking: {_rerankProvider.Status.ToString().ToLowerInvariant()} ({_rerankProvider.StatusDetail})";
                rerankStatus.Image = _rerankProvider.Status == RerankStatus.Ready ? DotGreen : DotRed;
            }
            // Profiles are rebuilt before the headline so the whole menu reflects one moment of
            // config.
            RebuildProfileMenu(profileMenu);

            // Health headline after every line above it: worst truth wins, dot matches.
            var headlineResult = WebTrayText.ForHeadline(new TrayStatusInput
            {
                Mode = _webRuntime?.Mode ?? (_webEmbedded ? WebHostMode.Embedded
                        : string.IsNullOrEmpty(_externalWebUrl) ? WebHostMode.ApiOnly : WebHostMode.Remote),
                ConnectPort = _port,
                ViewerUrl = webUrl,
                WebRunning = webRunning,
                DevServer = devStatus,
                LicenseHealth = license?.Level switch
                {
                    LicenseTrayLevel.Green => TrayHealth.Ok,
                    LicenseTrayLevel.Amber => TrayHealth.Attention,
                    LicenseTrayLevel.Red => TrayHealth.Broken,
                    _ => TrayHealth.Ok,
                },
                LicenseText = license?.Text,
                InterfacesConfigured = interfacesConfigured,
                SignalCount = objectCount,
                ProjectOfferCount = offerCount,
            });
            // The headline input combines the web result, dev status, license level mapped to
            // health (no license reads as Ok), signal counts and offer count from above. Without
            // runtime info the mode is embedded when bundled, API-only with no external URL,
            // otherwise remote.
            headline.Text = headlineResult.Text;
            headline.ToolTipText = headlineResult.Tooltip;
            // Ok maps to green, Attention to amber, anything else to red, matching the headline's
            // health.
            headline.Image = headlineResult.Health switch
            {
                TrayHealth.Ok => DotGreen,
                TrayHealth.Attention => DotAmber,
                _ => DotRed,
            };
        };

        return menu;
    }

    /// <summary>
    /// Clears and refills the profile submenu; called from the Opening handler, so it reflects the
    /// current config each time the menu opens.
    /// </summary>
    private void RebuildProfileMenu(ToolStripMenuItem profileMenu)
    {
        var config = _configStore.Config;
        var activeProfile = config.ActiveProfile;
        // A null or empty active profile shows "(none)".
        profileMenu.Text = "Profile: " + (string.IsNullOrEmpty(activeProfile) ? "(none)" : activeProfile);
        profileMenu.DropDownItems.Clear();
        // No profiles gives a single disabled placeholder line.
        if (config.Profiles.Count == 0)
        {
            profileMenu.DropDownItems.Add(new ToolStripMenuItem("No profiles") { Enabled = false });
            return;
        }

        foreach (var profile in config.Profiles)
        {
            // Documents bound to a profile are listed after its interface count; the model only
            // when nothing references the profile.
            var used = _configStore.DocumentsBoundTo(profile);
            // Example: a profile bound to documents "a" and "b" gives ", a, b"; an unbound one
            // with model "M" gives ", model: M", making the label "P (2 interface(s), model: M)";
            // unbound without a model adds nothing.
            var referenceText = used.Count > 0
                ? ", " + string.Join(", ", used)
                : string.IsNullOrWhiteSpace(profile.Model) ? "" : ", model: " + profile.Model;
            var label = $"{profile.Name} ({profile.Interfaces.Count} interface(s){referenceText})";
            // A copy of the name for the click closure.
            var captured = profile.Name;
            // Clicking the checked profile re-activates it.
            var item = new ToolStripMenuItem(label)
            {
                Checked = string.Equals(profile.Name, activeProfile, StringComparison.OrdinalIgnoreCase),
            };
            // The check follows a case-insensitive name match; every click passes the captured
            // name to ActivateProfileFromTray.
            item.Click += (_, _) => ActivateProfileFromTray(captured);
            profileMenu.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Activation runs on a pool thread; the outcome, whether success, unknown name or exception
    /// text, comes back as one balloon.
    /// </summary>
    private void ActivateProfileFromTray(string name)
    {
        _ = Task.Run(async () =>
        {
            string message;
            try
            {
                var ok = await _configStore.ActivateProfileAsync(name);
                // The interface count is read after activation completes.
                message = ok
                    ? $"Profile \"{name}\" activated. Restarting {_configStore.Config.Interfaces.Count} interface(s)…"
                    : $"Profile \"{name}\" does not exist.";
            }
            catch (Exception ex)
            {
                message = $"Profile activation failed: {ex.Message}";
            }

            // Balloons must be shown from the UI thread, hence PostUi.
            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(4000, "Dalnebex MCP", message, ToolTipIcon.Info); } catch { }
            });
        });
    }

    /// <summary>
    /// Builds the local URL from the port and path through BrowserUrl and opens it with the shell's
    /// default handler.
    /// </summary>
    private void OpenBrowser(string path = "/")
    {
        var url = BrowserUrl.For(_port, path);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OpenDataFolder()
    {
        // Creates the folder first so the shell has something to open; a creation failure is
        // ignored and the open is still attempted.
        try { Directory.CreateDirectory(_dataDir); } catch { }
        Process.Start(new ProcessStartInfo(_dataDir) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns the Web line text, the URL for browser actions (null when none exists) and whether
    /// the web side counts as running.
    /// </summary>
    private (string Text, string? Url, bool Running) ResolveWeb()
    {
        var runtime = _webRuntime;
        // Without runtime info: a bundled viewer counts as running, an external URL is probed,
        // otherwise the host serves the API only with no URL.
        if (runtime is null)
        {
            if (_webEmbedded) return ("Viewer: bundled", BrowserUrl.For(_port, "/"), true);
            if (!string.IsNullOrEmpty(_externalWebUrl))
            {
                // The URL is returned even when unreachable, so Open viewer stays enabled.
                return IsReachable(_externalWebUrl)
                    ? ($"Web ✓ ({_externalWebUrl})", _externalWebUrl, true)
                    : ($"Web ✗ not reachable ({_externalWebUrl})", _externalWebUrl, false);
            }
            return ("Web: API only (no frontend URL configured)", null, false);
        }

        var viewerUrl = runtime.ViewerUrl;
        switch (runtime.Mode)
        {
            // Dev mode without a supervisor is assumed running; with one, the state text comes
            // from the supervisor.
            case WebHostMode.Dev:
            {
                var devStatus = _devServer?.Status;
                if (devStatus is null)
                {
                    return ($"Viewer: {runtime.ModeLabel}", viewerUrl, true);
                }
                // Ready splits into running and "running (external)" by ownership; unlisted states
                // read as stopped.
                string state = devStatus.State switch
                {
                    DevServerState.Ready => devStatus.Ownership == DevServerOwnership.External
                        ? "running (external)" : "running",
                    DevServerState.Starting => "starting…",
                    DevServerState.Restarting => "restarting…",
                    DevServerState.Failed => "failed",
                    _ => "stopped",
                };
                // A dependency problem overrides the plain stopped/running state.
                var condition = devStatus.Dependencies?.State;
                // Missing dependencies always override; a mismatch only while not acknowledged.
                // Example: Ready with an unacknowledged mismatch reads "dependencies changed" yet
                // still counts as running.
                if (condition is DependencyConditionState.Missing)
                    state = "dependencies missing";
                else if (condition is DependencyConditionState.Mismatch && !devStatus.DependenciesAcknowledged)
                    state = "dependencies changed";
                // Running only when the supervisor state is Ready.
                return ($"Viewer: {runtime.ModeLabel} (dev) {state}", viewerUrl,
                    devStatus.State is DevServerState.Ready);
            }
            case WebHostMode.Embedded:
                // Embedded mode reports running from the _webEmbedded flag.
                return ($"Viewer: {runtime.ModeLabel}", viewerUrl, _webEmbedded);
            case WebHostMode.LocalBuild:
                // A local build is always reported running.
                return ($"Viewer: local build — {runtime.ModeLabel}", viewerUrl, true);
            case WebHostMode.Remote:
            {
                // A null URL counts as unreachable and shows empty parentheses.
                if (viewerUrl is null || !IsReachable(viewerUrl))
                    return ($"Viewer: {runtime.ModeLabel} ✗ not reachable ({viewerUrl})", viewerUrl, false);
                return ($"Viewer: {runtime.ModeLabel} ✓", viewerUrl, true);
            }
            default:
                // Unknown modes return no URL, so the browser actions are disabled.
                return ($"Viewer: {runtime.ModeLabel}", null, false);
        }
    }

    /// <summary>
    /// Refresh every path item from the resolved runtime info without rebuilding the menu.
    /// </summary>
    private void RefreshPathItems(List<(string Key, ToolStripMenuItem Item)> items, ToolStripMenuItem? devServerItem)
    {
        var runtime = _webRuntime;
        if (runtime is null) return; // no host resolved; nothing Web to refresh

        // Keys are compared exactly; a duplicate key in Paths() would make ToDictionary throw.
        var pathsByKey = runtime.Paths().ToDictionary(path => path.Key, StringComparer.Ordinal);
        foreach (var (key, item) in items)
        {
            // The synthetic viewer key is filled from the mode and viewer URL; a key no longer
            // present in Paths() keeps its last text.
            if (key == "viewer-address")
            {
                Apply(item, WebTrayText.ForViewer(runtime.Mode, runtime.ViewerUrl));
            }
            else if (pathsByKey.TryGetValue(key, out var entry))
            {
                Apply(item, WebTrayText.ForPath(entry));
            }
        }

        if (devServerItem is null) return;

        // The dev-server item shows only when there is a line for it.
        var devLine = WebTrayText.ForDevServer(runtime.Mode, _devServer?.Status, runtime.ConnectPort);
        // Hidden when WebTrayText returns no line for this mode and status.
        devServerItem.Visible = devLine is not null;
        if (devLine is not null) Apply(devServerItem, devLine);
    }

    /// <summary>
    /// Copies a WebTrayLine into an item. The Tag becomes the click target for handlers that read
    /// Tag; path items open by key instead.
    /// </summary>
    private static void Apply(ToolStripMenuItem item, WebTrayLine line)
    {
        item.Text = line.Text;
        item.ToolTipText = line.Tooltip;
        item.Tag = line.ClickTarget;
        // Every line is actionable — opening unavailable folders lets the customer create them.
        item.Enabled = true;
        // Clears any earlier dot when the warning goes away.
        item.Image = line.Warning ? DotAmber : null;
    }

    /// <summary>
    /// Copies text to the clipboard from any thread; callers outside an STA thread use a
    /// short-lived STA thread.
    /// </summary>
    private static void CopyToClipboard(string? value)
    {
        // Clipboard.SetText rejects empty text, so null or empty returns early.
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            // The clipboard API needs an STA thread; the UI thread qualifies and writes directly.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Clipboard.SetText(value);
            }
            else
            {
                // Other threads hand the write to a new STA thread.
                var thread = new Thread(() =>
                {
                    try { Clipboard.SetText(value); } catch { /* ignored */ }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Waits at most two seconds; on timeout the copy thread keeps running and the
                // caller continues.
                thread.Join(2000);
            }
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// Copy and open a resolved path by its exact key. Never falls through to another path and
    /// never opens anything without a resolved target.
    /// </summary>
    private void OpenResolvedPath(string key)
    {
        // Re-reads the paths at click time and matches the key exactly.
        var entry = _webRuntime?.Paths().FirstOrDefault(candidate => candidate.Key == key);
        if (entry is null) return;

        var path = entry.Path;
        // An unresolved path shows WebTrayText's explanation instead of opening anything.
        if (string.IsNullOrEmpty(path))
        {
            MessageBox.Show(WebTrayText.UnavailableMessage(entry), $"Web — {entry.Label}",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Copy (clipboard failure is ignored), create the folder when missing, then open.
        try { Clipboard.SetText(path); } catch { /* clipboard may be unavailable */ }

        try
        {
            // The clipboard write above runs directly because this is a click on the UI thread. An
            // existing file is opened as it is; any other path is created as a directory, which
            // does nothing when the folder already exists.
            if (!File.Exists(path)) Directory.CreateDirectory(path);
        }
        catch { /* Open still runs and Explorer reports the path */ }

        try
        {
            // Shell open: folders open in Explorer, files in their associated program; failures
            // show the path and message.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open {path}: {ex.Message}", "dalnebex.Connect",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Runs start, stop or restart off the UI thread and reports the result, or the exception
    /// message, in a balloon.
    /// </summary>
    private void CommandDevServer(string action)
    {
        var supervisor = _devServer;
        if (supervisor is null) return;

        _ = Task.Run(async () =>
        {
            string message;
            try
            {
                switch (action)
                {
                    case "start":
                        // A dependency mismatch hands its fingerprint to the start request.
                        var start = supervisor.Status.Dependencies;
                        // The dependency fingerprint is passed only when dependencies are in
                        // Mismatch, otherwise null.
                        await supervisor.StartOnRequestAsync(start is { State: DependencyConditionState.Mismatch } ? start.Fingerprint : null);
                        message = "Starting the dev server…";
                        break;
                    case "stop":
                        await supervisor.StopOnRequestAsync();
                        message = "Stopped the dev server.";
                        break;
                    // Any action other than "start" or "stop" restarts.
                    default:
                        await supervisor.RestartOnRequestAsync();
                        message = "Restarting the dev server…";
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure shows its message with the same info icon as success.
                message = ex.Message;
            }

            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(4000, "dalnebex.Connect", message, ToolTipIcon.Info); } catch { }
            });
        });
    }

    /// <summary>The Connect log's dev-server lines, for a quick 'why did that fail'.</summary>
    private void ShowDevServerLog()
    {
        if (_logBuffer is null) return;
        // Keeps entries whose category contains DevServer, ignoring case, or whose message starts
        // with "Web: dev "; the level is left-aligned in 11 characters so messages line up.
        var lines = _logBuffer.Snapshot(0, 2000, null, null)
            .Where(entry => entry.Category.Contains("DevServer", StringComparison.OrdinalIgnoreCase)
                            || entry.Message.StartsWith("Web: dev ", StringComparison.Ordinal))
            .Select(entry => $"{entry.Time} {entry.Level,-11} {entry.Message}")
            .ToArray();
        // Non-modal, so the menu is released at once.
        ShowResultDialog("Dev server log", lines.Length == 0
            ? "No dev server log lines yet."
            : string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// The MCP status line. <paramref name="state"/> is null while no proxy state is available;
    /// a disabled instance always reads as off.
    /// </summary>
    internal static (string Text, bool Live) ResolveMcpState(bool enabled, McpTrayState? state, int port)
    {
        // Off wins regardless of proxy state.
        if (!enabled) return ("MCP: off", false);
        // Enabled with no proxy state yet still counts as live, shown as starting on the port.
        if (state is null) return ($"MCP: {port}/mcp ✓ starting…", true);
        var state2 = state.Value;
        var writes = state2.WritesAllowed ? "writes on" : "read-only";
        // Example: 0 sessions give "no client", 1 named x gives "1 client: x", 1 unnamed gives "1
        // client", 4 give "4 clients".
        var sessions = state2.Sessions switch
        {
            0 => "no client",
            1 => string.IsNullOrWhiteSpace(state2.ClientName) ? "1 client" : $"1 client: {state2.ClientName}",
            _ => $"{state2.Sessions} clients",
        };

        // Example: 12 tools, writes off, no sessions give "MCP: 12 tools (read-only, no client)".
        return ($"MCP: {state2.ToolCount} tools ({writes}, {sessions})", true);
    }

    /// <summary>
    /// Rebuilds the offer lines under the headline and the reset/recent items under Web.
    /// Returns how many offer lines are showing.
    /// </summary>
    private int RefreshProjectOffers(ContextMenuStrip menu, ToolStripMenuItem headline,
        List<ToolStripMenuItem> items, ToolStripMenuItem webStatus,
        ToolStripSeparator separator, ToolStripMenuItem deliveredReset, ToolStripMenuItem recentRoots)
    {
        // Offer items from the previous opening are removed and disposed before new ones are
        // built, so lines never accumulate.
        foreach (var existing in items)
        {
            menu.Items.Remove(existing);
            existing.Dispose();
        }
        items.Clear();

        var offers = _projectOffers?.Offers ?? [];
        // Inserts just after the headline; with the headline at 0, offers fill positions 1, 2 and
        // so on in offer order.
        var insertAt = menu.Items.IndexOf(headline) + 1;

        foreach (var offer in offers)
        {
            // Each offer becomes a clickable line, amber when WebTrayText flags a warning.
            var line = WebTrayText.ForProjectOffer(offer);
            var item = new ToolStripMenuItem(line.Text) { ToolTipText = line.Tooltip };
            if (line.Warning) item.Image = DotAmber;
            var captured = offer;
            item.Click += (_, _) => UseProjectFromTray(captured);
            menu.Items.Insert(insertAt++, item);
            items.Add(item);
        }

        // Both settings are read from the app settings file on every opening.
        var configuredProjectRoot = WebProjectRootSetting.Read(_appSettingsPath);
        var configuredDevRoot = WebDevRootSetting.ReadDevRoot(_appSettingsPath);
        // Reset is offered when either a project root or a dev root is configured; the project
        // root names the line when both exist.
        deliveredReset.Visible = configuredProjectRoot is not null || configuredDevRoot is not null;
        if (deliveredReset.Visible)
        {
            var resetLine = WebTrayText.ForDeliveredReset(configuredProjectRoot ?? configuredDevRoot!);
            deliveredReset.Text = resetLine.Text;
            deliveredReset.ToolTipText = resetLine.Tooltip;
        }

        RefreshRecentDevRoots(recentRoots, configuredProjectRoot, configuredDevRoot);

        // Visible only when some item precedes the separator in the Web submenu.
        separator.Visible = webStatus.DropDownItems.IndexOf(separator) > 0;
        return items.Count;
    }

    private void UseProjectFromTray(WebProjectOffer offer)
    {
        // A conflict names both folders so the customer sees which configured entry is replaced.
        var prompt = offer.IsConflict
            ? "This replaces the configured web project folder\n\n" + offer.ConfiguredProjectRoot + "\n\n"
              + $"with the project of the dev server on port {offer.DevPort}:\n\n" + offer.ProjectRoot
              + "\n\nConnect restarts afterward — the project opens automatically if a viewer tab is open."
            : $"Follow the project of the dev server on port {offer.DevPort} for the viewer host?\n\n  {offer.ProjectRoot}\n\n"
              + "This updates only local installation settings. "
              + "Connect restarts afterward — the project opens automatically if a viewer tab is open.";
        // A conflict prompt names both folders; anything but Yes leaves the settings untouched.
        if (MessageBox.Show(prompt, "dalnebex.Connect", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Write returns an error text, or null on success; only success restarts.
        var applyError = WebProjectRootSetting.Write(_appSettingsPath, offer.ProjectRoot);
        if (applyError is not null)
        {
            MessageBox.Show($"Could not update the local settings: {applyError}", "dalnebex.Connect",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        RestartServer();
    }

    /// <summary>
    /// Rebuild the recent project folder submenu. The current value is shown but disabled.
    /// </summary>
    private void RefreshRecentDevRoots(
        ToolStripMenuItem recentRoots,
        string? configuredProjectRoot,
        string? configuredDevRoot)
    {
        // Copies the items to an array first because the collection is modified while removing;
        // each old item is disposed.
        foreach (var oldItem in recentRoots.DropDownItems.Cast<ToolStripItem>().ToArray())
        {
            recentRoots.DropDownItems.Remove(oldItem);
            oldItem.Dispose();
        }

        // An empty recent list hides the submenu.
        var entries = WebDevRootSetting.ReadRecent(_appSettingsPath);
        recentRoots.Visible = entries.Count > 0;
        if (entries.Count == 0) return;
        foreach (var entry in entries)
        {
            // Each entry is compared with the setting it belongs to, project root or dev root.
            var configured = entry.SettingKey == WebProjectRootSetting.Key
                ? configuredProjectRoot
                : configuredDevRoot;
            // Path equality is decided by WebProjectOfferPlanner.SamePath; a null configured value
            // is never current.
            var current = configured is not null
                && WebProjectOfferPlanner.SamePath(configured, entry.SettingValue);
            var line = WebTrayText.ForRecentDevRoot(entry, current);
            var item = new ToolStripMenuItem(line.Text)
            {
                ToolTipText = line.Tooltip,
                Enabled = !current, // current is the heading's job, not a retarget action
            };
            var captured = entry;
            item.Click += (_, _) => UseRecentDevRootFromTray(captured);
            recentRoots.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Rebuild the paired-bridge-origin submenu: one line per entry that removes it on click.
    /// </summary>
    private void RefreshBridgeOrigins(ToolStripMenuItem bridgeOrigins)
    {
        // Old lines are removed and disposed before the list is rebuilt from the pairing service.
        foreach (var oldItem in bridgeOrigins.DropDownItems.Cast<ToolStripItem>().ToArray())
        {
            bridgeOrigins.DropDownItems.Remove(oldItem);
            oldItem.Dispose();
        }

        var pairing = _bridgePairing;
        if (pairing is null)
        {
            return;
        }
        // Lines without an origin are disabled and only carry text.
        foreach (var line in BridgePairingText.ForOriginsMenu(pairing.PairedOrigins, pairing.DeniedOrigins))
        {
            var item = new ToolStripMenuItem(line.Text)
            {
                ToolTipText = line.Tooltip,
                Enabled = line.Origin is not null,
            };
            var origin = line.Origin;
            if (origin is not null)
            {
                // Paired entries forget the grant; denied entries clear the denial.
                var paired = line.Paired;
                // Captures the origin and its paired flag, so the click removes from the matching
                // list.
                item.Click += (_, _) => RemoveBridgeOriginFromTray(origin, paired);
            }
            bridgeOrigins.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Rebuild the allowed-browser-origin submenu: an add action, the origins from configuration
    /// files as display-only lines, and one removable line per persisted origin.
    /// </summary>
    private void RefreshAllowedOrigins(ToolStripMenuItem allowedOrigins)
    {
        // Same remove-and-dispose rebuild as the bridge list.
        foreach (var oldItem in allowedOrigins.DropDownItems.Cast<ToolStripItem>().ToArray())
        {
            allowedOrigins.DropDownItems.Remove(oldItem);
            oldItem.Dispose();
        }

        var policy = _originPolicy;
        if (policy is null)
        {
            return;
        }

        // The add action always comes first, followed by a separator.
        allowedOrigins.DropDownItems.Add(new ToolStripMenuItem("Add origin…", null,
            (_, _) => AddAllowedOriginFromTray())
        {
            ToolTipText = "Paste a URL. Connect checks it is intact and asks to confirm before remembering it."
        });
        allowedOrigins.DropDownItems.Add(new ToolStripSeparator());

        var persisted = policy.PersistedOrigins;
        var fileFacts = policy.FileOrigins;
        // With nothing remembered and nothing configured, a disabled line explains what is still
        // allowed.
        if (persisted.Count == 0 && fileFacts.Count == 0)
        {
            allowedOrigins.DropDownItems.Add(new ToolStripMenuItem(
                "Only requests without a browser origin (direct API clients / MCP) until you add one.")
            { Enabled = false });
        }

        // Origins from configuration files are listed but disabled.
        foreach (var facts in fileFacts)
        {
            allowedOrigins.DropDownItems.Add(new ToolStripMenuItem(facts + " (configuration file)")
            {
                Enabled = false, // display only: clicking must not suggest removal works from here
                ToolTipText = "Listed in a configuration file; remove it there.",
            });
        }

        // Each persisted origin gets its own removal item with a captured copy of the origin.
        foreach (var origin in persisted)
        {
            var captured = origin;
            allowedOrigins.DropDownItems.Add(new ToolStripMenuItem(origin + "  — click to remove", null,
                (_, _) => RemoveAllowedOriginFromTray(captured)));
        }
    }

    /// <summary>Parse and remember an origin entered by the customer.</summary>
    private void AddAllowedOriginFromTray()
    {
        var policy = _originPolicy;
        if (policy is null)
        {
            return;
        }

        // The dialog runs on the UI thread; cancel returns null and stops here.
        var raw = ShowOriginInputDialog();
        if (raw is null) return;

        // Parsing rejects with a reason shown to the customer; on success normalized holds the
        // form that is saved.
        if (!OriginPolicy.TryParseInput(raw, out var normalized, out var reason))
        {
            MessageBox.Show(reason, "Allowed browser origins", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A write failure (read-only settings file, full disk) must never silently look like it worked.
        _ = Task.Run(async () =>
        {
            try
            {
                // False means the origin was already remembered; success shows nothing and appears
                // on the next opening.
                var added = await policy.AddAsync(normalized!);
                if (!added)
                {
                    // The origin was already remembered.
                    PostUi(() => MessageBox.Show($"{normalized} is already remembered.", "Allowed browser origins",
                        MessageBoxButtons.OK, MessageBoxIcon.Information));
                }
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not save the allowed origin: {ex.Message}", "Allowed browser origins",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
        });
    }

    /// <summary>Confirm then drop one origin.</summary>
    private void RemoveAllowedOriginFromTray(string origin)
    {
        var policy = _originPolicy;
        if (policy is null) return;

        // The default button is No, so Enter does not remove.
        if (MessageBox.Show($"Forget allowed browser origin {origin}?\n\n" +
                "Browsers from this machine will be refused by Connect's HTTP API.",
                "Allowed browser origins", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // Removal runs off the UI thread; only a failure reports back.
            try { await policy.RemoveAsync(origin); }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not remove the allowed origin: {ex.Message}", "Allowed browser origins",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
        });
    }

    /// <summary>Minimal prompt for another HTTPS origin; null when the customer cancels.</summary>
    private static string? ShowOriginInputDialog()
    {
        // Plain text input; validation happens in the caller. Enter triggers Add and Escape
        // triggers Cancel; Add with an empty box returns an empty string, not null.
        using var dialog = new Form
        {
            Text = "Allowed browser origins",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(460, 120),
        };
        var prompt = new Label { Text = "HTTPS origin to allow (scheme and host only):", AutoSize = true, Location = new Point(12, 12) };
        var input = new TextBox { Location = new Point(12, 54), Size = new Size(436, 24) };
        var accept = new Button { Text = "Add", DialogResult = DialogResult.OK, Location = new Point(292, 84), Size = new Size(75, 28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, 84), Size = new Size(75, 28) };
        dialog.Controls.AddRange(new Control[] { prompt, input, accept, cancel });
        dialog.AcceptButton = accept;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog() == DialogResult.OK ? input.Text : null;
    }

    /// <summary>Confirm then forget one bridge identity.</summary>
    private void RemoveBridgeOriginFromTray(string origin, bool paired)
    {
        var pairing = _bridgePairing;
        if (pairing is null)
        {
            return;
        }
        // Default No; cancel leaves both lists unchanged.
        if (MessageBox.Show(BridgePairingText.RemoveConfirmation(origin, paired), "Paired bridge origins",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return; // cancel leaves the list unchanged
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // Paired entries and denied entries are removed through different registry calls.
                if (paired) await pairing.RemovePairedAsync(origin);
                else await pairing.RemoveDeniedAsync(origin);
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not save pairing registry: {ex.Message}", "Paired bridge origins",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
        });
    }

    /// <summary>
    /// Pick a project folder, classify it, confirm and apply it, then restart.
    /// </summary>
    private void PickDevRootFromTray()
    {
        // New folders cannot be created from this dialog.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the web project folder for the dev server",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        // Preselects the configured dev root, else the first recent entry's web root, and only if
        // that folder still exists.
        var current = WebDevRootSetting.ReadDevRoot(_appSettingsPath)
            ?? WebDevRootSetting.ReadRecent(_appSettingsPath).FirstOrDefault()?.WebRoot;
        if (current is not null && Directory.Exists(current)) dialog.SelectedPath = current;
        if (dialog.ShowDialog() != DialogResult.OK) return;

        // Classify returns either a pick or an error text.
        var (pick, pickError) = WebDevRootPicker.Classify(dialog.SelectedPath);
        if (pick is null)
        {
            MessageBox.Show(pickError!, "dalnebex.Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Uses the runtime's selected dev port, or 5173 without runtime info.
        ApplyDevRootPick(pick, _webRuntime?.Selection.DevPort ?? 5173);
    }

    /// <summary>
    /// Like <see cref="PickDevRootFromTray"/>, for an entry of the recent folder list.
    /// </summary>
    private void UseRecentDevRootFromTray(WebDevRootEntry entry)
    {
        // Re-classifies the stored folder because its contents may have changed since it was
        // recorded.
        var (pick, pickError) = WebDevRootPicker.Classify(entry.WebRoot);
        if (pick is null)
        {
            MessageBox.Show("This folder can no longer be used: " + pickError, "dalnebex.Connect",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The recent entry's own dev port is reused.
        ApplyDevRootPick(pick, entry.DevPort);
    }

    /// <summary>Confirm, apply, restart on success.</summary>
    private void ApplyDevRootPick(WebDevRootPick pick, int devPort)
    {
        if (MessageBox.Show(WebTrayText.ForDevRootConfirmation(pick, devPort), "dalnebex.Connect",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Apply writes the pick and port; an error text stops before any restart.
        var applyError = WebDevRootSetting.Apply(_appSettingsPath, pick, devPort);
        if (applyError is not null)
        {
            MessageBox.Show($"Could not update the local settings: {applyError}", "dalnebex.Connect",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        RestartServer();
    }

    /// <summary>
    /// Clear the persisted project settings after confirmation, then restart on the delivered
    /// web application.
    /// </summary>
    private void UseDeliveredVersionFromTray()
    {
        if (MessageBox.Show("Go back to the delivered web version? Connect restarts afterward.", "dalnebex.Connect",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Clears the persisted project settings; Connect restarts only on success.
        var applyError = WebDevRootSetting.ClearProject(_appSettingsPath);
        if (applyError is not null)
        {
            MessageBox.Show($"Could not reset the web project: {applyError}", "dalnebex.Connect",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        RestartServer();
    }

    /// <summary>
    /// Writes the persisted flag off the UI thread, then either confirms with a balloon or offers a
    /// restart.
    /// </summary>
    private void SetMcpEnabledFromTray(bool enabled)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _configStore.UpdateSettingsAsync(config => config.McpEnabled = enabled);
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not toggle MCP: {ex.Message}", "dalnebex.Connect MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            PostUi(() =>
            {
                // A persisted value equal to the running state needs no restart, for example after
                // toggling off and back on.
                if (enabled == _mcpEnabled)
                {
                    try { _notifyIcon.ShowBalloonTip(3000, "dalnebex.Connect MCP", $"Remote MCP turned {(enabled ? "on" : "off")}.", ToolTipIcon.Info); } catch { }
                }
                else
                {
                    // The running session keeps its state until restart.
                    var result = MessageBox.Show(
                        $"Remote MCP turned {(enabled ? "on" : "off")} in settings.json.{Environment.NewLine}"
                        + "Restart Connect now to apply it?",
                        "dalnebex.Connect MCP", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes) RestartServer();
                }
            });
        });
    }

    /// <summary>
    /// Persists the write policy off the UI thread and then informs connected MCP sessions.
    /// </summary>
    private void SetMcpAllowWriteFromTray(bool allow)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _configStore.UpdateSettingsAsync(config => config.McpAllowWrite = allow);
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not change MCP write policy: {ex.Message}", "dalnebex.Connect MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            // Resend tools/list_changed so connected sessions refresh their tool list.
            if (_mcpProxy is not null)
                try { await _mcpProxy.BroadcastToolListChangedAsync(); } catch { }

            // The balloon shows after the broadcast attempt whether or not the broadcast
            // succeeded.
            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(3000, "dalnebex.Connect MCP", allow ? "Remote MCP: write tools allowed." : "Remote MCP: write tools blocked.", ToolTipIcon.Info); } catch { }
            });
        });
    }

    private void SetAiPromptAllowedFromTray(bool allow)
    {
        // Only enabling asks for confirmation, with Cancel as default; disabling applies directly.
        if (allow && MessageBox.Show(
            "Let remote MCP sessions update the Connect AI HMI assistant system prompt?"
            + Environment.NewLine + "They still cannot edit its structural footer.",
            "dalnebex.Connect (Connect) MCP", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _configStore.UpdateSettingsAsync(config => config.AiPromptAllowed = allow);
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not change MCP prompt policy: {ex.Message}", "dalnebex.Connect (Connect) MCP", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(3000, "dalnebex.Connect (Connect) MCP", allow ? "Remote MCP may edit the AI HMI prompt." : "Remote AI HMI prompt editing off.", ToolTipIcon.Info); } catch { }
            });
        });
    }

    private void SetAlwaysAllowLocalAgentsFromTray(bool allow)
    {
        // Confirmation on enabling only, defaulting to No.
        if (allow && MessageBox.Show(
            "Let AI agents running on this machine connect to MCP without further confirmation?",
            "dalnebex.Connect", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _configStore.UpdateSettingsAsync(config =>
                {
                    config.AlwaysAllowLocalAgents = allow;
                    // The version marker is set to "1" with the trust and cleared together with
                    // it.
                    config.AlwaysAllowLocalAgentsVersion = allow ? "1" : null;
                });
            }
            catch (Exception ex)
            {
                // Success shows nothing; only a failed write is reported.
                PostUi(() => MessageBox.Show($"Could not change local agent trust: {ex.Message}", "dalnebex.Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
        });
    }

    /// <summary>
    /// Persists the remote-dev gate. Turning it on without a developer key mints one first and
    /// then offers a restart so the key takes effect.
    /// </summary>
    private void SetDevRemoteAllowedFromTray(bool allow)
    {
        _ = Task.Run(async () =>
        {
            var keyCreated = false;
            // A key is minted only when turning the gate on without one.
            if (allow && string.IsNullOrWhiteSpace(_devApiKey))
            {
                var keyOutcome = RemoteHmiLink.EnsureDevApiKey(_appSettingsPath, _devApiKey);
                if (!keyOutcome.Succeeded)
                {
                    PostUi(() => MessageBox.Show(keyOutcome.Error ?? "Could not create a developer API key.",
                        "Remote dev access", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                    return;
                }

                // Stores the key so later menu openings and links see it.
                _devApiKey = keyOutcome.Key;
                keyCreated = keyOutcome.Created;
            }

            try
            {
                await _configStore.UpdateSettingsAsync(config => config.DevRemoteAllowed = allow);
            }
            catch (Exception ex)
            {
                PostUi(() => MessageBox.Show($"Could not change remote dev access: {ex.Message}", "Remote dev access",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            // A freshly minted key replaces the balloon with a restart offer.
            if (keyCreated)
            {
                PostUi(() =>
                {
                    var result = MessageBox.Show("A developer API key was created. Restart Connect now to apply it?",
                        "Remote dev access", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes) RestartServer();
                });
                return;
            }

            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(4000, "Remote dev access", allow ? "Remote dev access allowed after restart." : "Remote gate closed after restart.", ToolTipIcon.Info); } catch { }
            });
        });
    }

    /// <summary>Mints the remote HMI key if absent, resolves a LAN address and copies a paste-ready link — or an explicit reason when none can be built.</summary>
    private void CopyRemoteHmiLink()
    {
        _ = Task.Run(() =>
        {
            // Reuses the existing key, or mints and stores one.
            var outcome = RemoteHmiLink.EnsureApiKey(_appSettingsPath, _apiKey);
            if (!outcome.Succeeded)
            {
                PostUi(() => MessageBox.Show(outcome.Error ?? "Could not create the remote HMI API key.",
                    "Remote HMI link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }
            // A newly created key is not yet accepted by the running host, so a restart offer
            // replaces the link.
            if (outcome.Created)
            {
                // A freshly created key is only accepted after a restart, so no link is copied yet.
                PostUi(() =>
                {
                    var result = MessageBox.Show("A remote HMI API key was created. Restart Connect now so the link works?",
                        "Remote HMI link", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes) RestartServer();
                });
                return;
            }

            // Picks a port from the bound addresses; without a delegate null is passed.
            var port = RemoteHmiLink.SelectHttpPort(_serverAddresses?.Invoke());
            if (port is null)
            {
                PostUi(() => MessageBox.Show("Connect is not bound to an HTTP address reachable from the network.",
                    "Remote HMI link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            // Without a LAN address no link is built and the customer is told why.
            var address = RemoteHmiLink.ResolveLanAddress();
            if (address is null)
            {
                PostUi(() => MessageBox.Show("No network interface with a LAN address was found.",
                    "Remote HMI link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            // The link combines the LAN address, port and key.
            var link = RemoteHmiLink.BuildRemoteLink(address, port.Value, outcome.Key);
            PostUi(() =>
            {
                // Runs on the UI thread, which is STA, so the copy is direct.
                CopyToClipboard(link);
                try { _notifyIcon.ShowBalloonTip(8000, "Remote HMI link", "Link copied to the clipboard.", ToolTipIcon.Info); } catch { }
            });
        });
    }

    /// <summary>Mints the developer API key if absent, resolves a LAN address and copies a paste-ready link for remote dev access.</summary>
    private void CopyDevAccessLink()
    {
        _ = Task.Run(() =>
        {
            // Same flow as the HMI link, for the developer key.
            var outcome = RemoteHmiLink.EnsureDevApiKey(_appSettingsPath, _devApiKey);
            if (!outcome.Succeeded)
            {
                PostUi(() => MessageBox.Show(outcome.Error ?? "Could not create a developer API key.",
                    "Dev access link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }
            if (outcome.Created)
            {
                // Only a newly created key updates the field; an existing key leaves it unchanged.
                _devApiKey = outcome.Key;
                PostUi(() =>
                {
                    var result = MessageBox.Show("A developer API key was created. Restart Connect now so the link works?",
                        "Dev access link", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes) RestartServer();
                });
                return;
            }

            var port = RemoteHmiLink.SelectHttpPort(_serverAddresses?.Invoke());
            if (port is null)
            {
                PostUi(() => MessageBox.Show("Connect is not bound to an HTTP address reachable from the network.",
                    "Dev access link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            var address = RemoteHmiLink.ResolveLanAddress();
            if (address is null)
            {
                PostUi(() => MessageBox.Show("No network interface with a LAN address was found.",
                    "Dev access link", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }

            var link = RemoteHmiLink.BuildRemoteDevLink(address, port.Value, outcome.Key);
            // The gate is read at copy time and decides the balloon wording.
            var remoteAllowed = _configStore.Config.DevRemoteAllowed;
            PostUi(() =>
            {
                CopyToClipboard(link);
                try
                {
                    _notifyIcon.ShowBalloonTip(8000, "Dev access link",
                        (remoteAllowed ? "Link copied. Remote dev access is active. " : "Link copied. Remote dev access is still off; turn it on under Web. ")
                        + "Open the link in the other machine's browser.", ToolTipIcon.Info);
                }
                catch { }
            });
        });
    }

    private void CopyMcpEndpoint()
    {
        // Copying is available only while this session runs MCP.
        if (!_mcpEnabled) return;
        var url = $"http://localhost:{_port}/mcp";
        try
        {
            // Runs on the UI thread; a clipboard or balloon failure is swallowed.
            Clipboard.SetText(url);
            _notifyIcon.ShowBalloonTip(3000, "dalnebex.Connect MCP", $"Copied {url}", ToolTipIcon.Info);
        }
        catch { }
    }

    /// <summary>
    /// Gathers live inputs for ResolveDiagnosisState, which does the mapping.
    /// </summary>
    private (string Text, bool Enabled, bool Indexed, string IndexText) ResolveDiagnosis()
    {
        // Live status per registered backend by its name.
        var statuses = _chatProviders.ToDictionary(pair => pair.Key, pair => pair.Value.Status, StringComparer.OrdinalIgnoreCase);
        // Passes the PDF count, indexed file count, chunk count, mirror pages and the running
        // index flag.
        return ResolveDiagnosisState(_diagnosis, statuses, CountDocPdfs(),
            _vectorIndex.GetIndexedFiles().Count, _vectorIndex.ChunkCount,
            _ingestion.GetMirrorPageCount(), _indexing);
    }

    /// <summary>
    /// Pure state mapping so it is unit-testable without a running host. Requesty and Claude CLI
    /// readiness are evaluated independently; the selected provider decides which one counts.
    /// </summary>
    internal static (string Text, bool Enabled, bool Indexed, string IndexText) ResolveDiagnosisState(
        DiagnosisOptions options, IReadOnlyDictionary<string, ChatProviderStatus> providerStatuses,
        int pdfCount, int indexedFiles, int chunkCount, int mirrorPages, bool syncing)
    {
        // Off short-circuits as disabled and not indexed.
        if (!options.Enabled)
            return ("Diagnosis: off", false, false,
                "Index documentation now (needs the AI assistant turned on)");

        // A registered "requesty" backend decides by its status; without one, a non-blank API key
        // in options counts as ready.
        var requestyReady = providerStatuses.TryGetValue("requesty", out var requestyStatus)
            ? requestyStatus == ChatProviderStatus.Ready
            : !string.IsNullOrWhiteSpace(options.RequestyApiKey);
        // "claude-cli" is ready only when registered and reporting Ready.
        var claudeCliReady = providerStatuses.TryGetValue("claude-cli", out var claudeStatus)
            && claudeStatus == ChatProviderStatus.Ready;
        var chatProvider = options.ChatProvider;
        // A named provider decides alone; any other value, such as "auto", needs either backend
        // ready.
        var enabled = chatProvider switch
        {
            "requesty" => requestyReady,
            "claude-cli" => claudeCliReady,
            _ => requestyReady || claudeCliReady,
        };

        // Index item wording follows what IndexDocsNow syncs for the provider.
        var indexText = chatProvider switch
        {
            "claude-cli" => "Sync corpus now",
            "auto" => "Sync mirror and index now",
            _ => "Index documentation now",
        };
        if (!enabled)
        {
            // Example: "requesty" with no backend and a blank key gives "Diagnosis: provider
            // requesty — needs attention: no API key".
            var unavailableState = chatProvider switch
            {
                "requesty" => "no API key",
                "claude-cli" => "claude-cli " + claudeStatus.ToString().ToLowerInvariant(),
                _ => "no provider ready, claude-cli " + claudeStatus.ToString().ToLowerInvariant(),
            };
            return ($"Diagnosis: provider {chatProvider} — needs attention: {unavailableState}", false, false, indexText);
        }
        // While indexing the line says syncing but stays usable.
        if (syncing)
            return ($"Diagnosis: provider {chatProvider} — syncing the knowledge base…", true, true, indexText);

        // Claude CLI has no vector index; only its corpus pages count.
        if (chatProvider == "claude-cli")
        {
            // For "claude-cli" only mirror pages are reported.
            return ($"Diagnosis: Claude CLI — {mirrorPages} corpus pages", true, true, indexText);
        }

        // Example: "auto" with 3 of 5 PDFs indexed, 40 chunks and 12 pages gives "Diagnosis: auto
        // — 3/5 files indexed, 40 chunks, 12 corpus pages"; other providers use the Requesty form.
        return chatProvider == "auto"
            ? ($"Diagnosis: auto — {indexedFiles}/{pdfCount} files indexed, {chunkCount} chunks, {mirrorPages} corpus pages", true, true, indexText)
            : ($"Diagnosis: Requesty — {indexedFiles}/{pdfCount} files indexed, {chunkCount} chunks", true, true, indexText);
    }

    /// <summary>
    /// Every <c>.pdf</c> in the selected diagnosis corpus directory, including subfolders. Claude CLI
    /// counts its own corpus path, all other providers the docs path.
    /// </summary>
    private int CountDocPdfs()
    {
        try
        {
            // "claude-cli" counts its corpus path, every other provider the docs path.
            var dir = _diagnosis.ChatProvider == "claude-cli" ? _diagnosis.ClaudeCliCorpusPath : _diagnosis.DocsPath;
            // Counts recursively; a missing directory or any enumeration error yields 0.
            return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.pdf", SearchOption.AllDirectories).Count() : 0;
        }
        catch { return 0; }
    }

    private void OpenDocsFolder()
    {
        // Same corpus the active provider actually reads.
        var dir = _diagnosis.ChatProvider == "claude-cli"
            && !string.IsNullOrWhiteSpace(_diagnosis.ClaudeCliCorpusPath)
            ? _diagnosis.ClaudeCliCorpusPath : _diagnosis.DocsPath;
        // Falls back to the docs path when "claude-cli" is chosen but its corpus path is blank;
        // creation errors are ignored.
        try { Directory.CreateDirectory(dir); } catch { }
        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
    }

    /// <summary>Explicit re-index/sync for the active diagnosis provider: the vector index for
    /// Requesty, the mirror for Claude CLI, both in auto mode.</summary>
    private void IndexDocsNow()
    {
        // The guard and flag are handled on the UI thread before the background pass starts.
        if (_indexing) return;
        _indexing = true;
        _ = Task.Run(async () =>
        {
            string message;
            try
            {
                // "requesty" syncs the vector index, "claude-cli" the mirror, "auto" both in that
                // order.
                if (_diagnosis.ChatProvider is "requesty" or "auto")
                    await _ingestion.SyncVectorIndexAsync();
                if (_diagnosis.ChatProvider is "claude-cli" or "auto")
                    await _ingestion.SyncMirrorAsync();
                message = _diagnosis.ChatProvider switch
                {
                    "claude-cli" =>
                        $"Corpus synced for Claude CLI.\n{_ingestion.GetMirrorPageCount()} corpus pages (Claude CLI reads these directly — no vector index).",
                    "auto" =>
                        $"Documentation synced.\n{_vectorIndex.GetIndexedFiles().Count} files indexed, {_vectorIndex.ChunkCount} chunks, {_ingestion.GetMirrorPageCount()} corpus pages.",
                    _ =>
                        $"Documentation synced.\n{_vectorIndex.GetIndexedFiles().Count} files indexed, {_vectorIndex.ChunkCount} chunks.",
                };
            }
            catch (Exception ex)
            {
                message = $"Index failed: {ex.Message}";
            }
            finally
            {
                // Cleared in finally so a failed pass re-enables the item.
                _indexing = false;
            }

            PostUi(() =>
            {
                try { _notifyIcon.ShowBalloonTip(5000, "Dalnebex MCP", message, ToolTipIcon.Info); } catch { }
            });
        });
    }

    private void EditConfiguration()
    {
        // Missing Diagnosis and Dev sections are added as scaffolds so their keys are visible.
        try
        {
            // Only an existing file gets scaffolds; the Diagnosis section is written before the
            // Dev section.
            if (File.Exists(_appSettingsPath))
            {
                EnsureDiagnosisSection(_appSettingsPath);
                EnsureDevSection(_appSettingsPath);
            }
            // The file is opened with the shell even when it did not exist.
            Process.Start(new ProcessStartInfo(_appSettingsPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open {_appSettingsPath}: {ex.Message}", "dalnebex.Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Materialize a Dev section into settings.json. Existing sections are never rewritten.
    /// </summary>
    private static void EnsureDevSection(string path)
    {
        try
        {
            // A root that is not a JSON object, or one already having Dev, is left alone.
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null || root.ContainsKey("Dev")) return;
            root["Dev"] = CreateDevConfigScaffold();
            // The whole file is re-serialized indented. Parse failures, such as comments under
            // default JsonNode options, land in the catch and nothing is written.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Materialize a Diagnosis section into settings.json so the knobs are visible rather than
    /// implied. Existing sections are never rewritten — only a missing one gets a scaffold.
    /// </summary>
    private static void EnsureDiagnosisSection(string path)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null || root.ContainsKey("Diagnosis")) return;
            root["Diagnosis"] = CreateDiagnosisConfigScaffold();
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* operator can still hand-edit; never lose the existing file */ }
    }

    /// <summary>Default Dev section.</summary>
    internal static JsonObject CreateDevConfigScaffold()
    {
        // Default mode "auto" with an empty root.
        return new JsonObject
        {
            ["mode"] = "auto",
            ["root"] = "",
        };
    }

    /// <summary>Default Diagnosis section, disabled until configured.</summary>
    internal static JsonObject CreateDiagnosisConfigScaffold()
    {
        // Written only when the section is missing; enabled is false, so adding it changes nothing
        // until edited.
        return new JsonObject
        {
            ["enabled"] = false,
            ["chat-provider"] = "requesty",
            ["reranking-enabled"] = false,
            ["requesty-api-key"] = "",
            ["chat-endpoint"] = "https://router.requesty.ai/v1/chat/completions",
            ["model"] = "openai/gpt-4o",
            ["docs-path"] = "docs",
            ["claude-cli-corpus-path"] = "",
            ["managed-mirror-dir"] = "",
            ["top-k"] = 8,
            ["rerank-model"] = "(none)",
            ["rerank-candidates"] = 30,
            ["max-tool-rounds"] = 6,
            ["max-retries"] = 3,
            ["log-level"] = "info",
            ["claude-cli"] = new JsonObject
            {
                ["executable"] = "",
                ["skip-permissions"] = false,
                ["verbose"] = false,
                ["working-dir"] = "",
                ["root"] = "",
                ["model"] = "",
                ["timeout-seconds"] = 120,
                ["max-concurrency"] = 1,
                ["max-turns"] = 12,
                ["debug"] = false,
            },
        };
    }

    private void TestAiQuery()
    {
        // One query at a time; a click while one runs returns.
        if (_queryRunning) return;
        var input = ShowQueryInputDialog();
        // Cancel or blank text does nothing.
        if (string.IsNullOrWhiteSpace(input)) return;

        _queryRunning = true;
        try { _notifyIcon.ShowBalloonTip(3000, "Dalnebex MCP", "Querying the AI…", ToolTipIcon.Info); } catch { }

        _ = Task.Run(async () =>
        {
            string title, body;
            try
            {
                var (ok, text) = await RunDiagnoseAsync(input);
                title = ok ? "AI answer" : "AI not used";
                body = text;
            }
            catch (Exception ex)
            {
                title = "AI not used";
                body = $"Query failed: {ex.Message}";
            }
            finally
            {
                // Reset before the result dialog, so the item is usable again.
                _queryRunning = false;
            }

            // The question is echoed above the answer.
            PostUi(() => ShowResultDialog(title, $"Q: {input}{Environment.NewLine}{Environment.NewLine}{body}"));
        });
    }

    /// <summary>
    /// Runs the same /diagnose POST a browser would, so the AI path can be exercised from the tray.
    /// </summary>
    private async Task<(bool Ok, string Text)> RunDiagnoseAsync(string query)
    {
        // Six-minute timeout; a new client is created and disposed per query.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };
        // The body is a JSON object with one property, query.
        var json = JsonSerializer.Serialize(new { query });
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        // Loopback call to this process's own /diagnose endpoint.
        using var response = await client.PostAsync($"http://localhost:{_port}/diagnose", content);
        var body = await response.Content.ReadAsStringAsync();
        // A non-success status returns not-ok with the code and body.
        if (!response.IsSuccessStatusCode)
            return (false, $"Server returned {(int)response.StatusCode}: {body}");

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Missing or non-string properties read as empty.
            string Field(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? "" : "";

            var assertion = Field("answerAssertion");
            var reasoning = Field("reasoning");
            var nextAction = Field("nextAction");

            var text = new System.Text.StringBuilder();
            // A next action, if any, leads with an arrow; empty answer and reasoning show
            // "(none)".
            if (!string.IsNullOrWhiteSpace(nextAction)) text.AppendLine($"→ {nextAction}").AppendLine();
            text.AppendLine("Answer:").AppendLine(string.IsNullOrWhiteSpace(assertion) ? "(none)" : assertion).AppendLine();
            text.AppendLine("Reasoning:").AppendLine(string.IsNullOrWhiteSpace(reasoning) ? "(none)" : reasoning).AppendLine();

            // The citations section appears only for a non-empty array.
            if (root.TryGetProperty("citations", out var citations)
                && citations.ValueKind == JsonValueKind.Array && citations.GetArrayLength() > 0)
            {
                text.AppendLine("Citations:");
                foreach (var item in citations.EnumerateArray())
                {
                    string? file = item.TryGetProperty("sourceFile", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
                    var page = item.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : (int?)null;
                    string? answer = item.TryGetProperty("answer", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                    var pageText = page is int n ? $" p.{n}" : "";
                    // Example: sourceFile "m.pdf", page 4 gives "  • m.pdf p.4"; a non-number page
                    // drops the suffix.
                    text.AppendLine($"  • {file}{pageText}");

                    if (!string.IsNullOrWhiteSpace(answer))
                        text.AppendLine($"    {answer}");
                }
            }

            // Trailing blank lines are trimmed.
            return (true, text.ToString().TrimEnd());
        }
        catch (JsonException)
        {
            // Invalid JSON returns the raw body as not ok.
            return (false, $"Raw response:{Environment.NewLine}{body}");
        }
    }

    private string? ShowQueryInputDialog()
    {
        using var dialog = new Form
        {
            Text = "Test AI query",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(460, 200),
        };
        var prompt = new Label { Text = "Question (a customer query, or source-side `component.list`):", AutoSize = true, Location = new Point(12, 12) };
        // AcceptsReturn is false by default, so Enter inside this multiline box still activates
        // Query.
        var input = new TextBox { Multiline = true, Location = new Point(12, 36), Size = new Size(436, 110), ScrollBars = ScrollBars.Vertical };
        var accept = new Button { Text = "Query", DialogResult = DialogResult.OK, Location = new Point(292, 158), Size = new Size(75, 28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(373, 158), Size = new Size(75, 28) };
        dialog.Controls.AddRange(new Control[] { prompt, input, accept, cancel });
        dialog.AcceptButton = accept;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog() == DialogResult.OK ? input.Text : null;
    }

    private void ShowResultDialog(string title, string text)
    {
        // Not disposed here: closing a form shown with Show disposes it.
        var form = new Form { Text = title, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(620, 460), MinimizeBox = false };
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Text = text,
            Font = new Font(FontFamily.GenericSansSerif, 9f),
        };
        form.Controls.Add(box);
        // Non-modal: the menu handler must return promptly or the tray menu is frozen until
        // the answer window closes.
        form.Show();
    }

    /// <summary>Post to the UI thread without blocking the caller.</summary>
    private void PostUi(Action action)
    {
        if (_uiContext is not null) _uiContext.Post(_ => action(), null);
        else action();
    }

    /// <summary>
    /// A 12×12 bitmap with an 8-pixel circle inset 2 pixels, leaving a transparent border.
    /// </summary>
    private static Image CreateDot(Color color)
    {
        var bmp = new Bitmap(12, 12);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 2, 2, 8, 8);
        return bmp;
    }

    private static bool IsReachable(string url)
    {
        try
        {
            // The port defaults to the scheme's default when the URL has none.
            var uri = new Uri(url);
            using var client = new TcpClient();
            // Waits 250 ms for a TCP connect; a timeout, refusal or bad URL reads as unreachable.
            return client.ConnectAsync(uri.Host, uri.Port).Wait(250) && client.Connected;
        }
        catch { return false; }
    }

    private static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void RestartServer()
    {
        // Schedules the relaunch of this process three seconds out before stopping, so the request
        // exists before shutdown begins.
        _restartCoordinator.ScheduleDetachedRestart(RestartRequest.ForCurrentProcess(), TimeSpan.FromSeconds(3));
        _lifetime.StopApplication();
    }

    private static Icon? LoadEmbeddedIcon()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Takes the first manifest resource ending in app.ico, ignoring case; none yields null.
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        using var stream = asm.GetManifestResourceStream(name);
        return stream is not null ? new Icon(stream) : null;
    }

    public void Dispose()
    {
        // Unsubscribes first so no conversion event posts to a disposed icon.
        _stepConversion.ConversionStarted -= OnConversionStarted;
        _stepConversion.ConversionFinished -= OnConversionFinished;
        _timer.Stop();
        _timer.Dispose();
        // Hidden before disposal so the icon leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
