/*
 * Decides where the HMI web front end comes from: a local dev project run through npm, assets
 * embedded in the assembly, a prepared local build folder, a remote URL, or nothing, meaning API
 * only. Resolve reads Web:Mode, resolves the dev port, and branches per mode. Each branch either
 * returns a WebHostSelection or throws InvalidOperationException with guidance for the user. All
 * file-system, environment and npm lookups go through a WebHostProbes instance, so tests can
 * supply fake probes. Locating the web project follows a fixed precedence: explicit DevRoot, then
 * the workspace folder under the project root, then a search upward from the executable's
 * directory.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Delivery;

namespace dalnebex.Connect.Core;

/// <summary>
/// A validated decision for the HMI source.
/// </summary>
public sealed record WebHostSelection(
    WebHostMode Mode,
    string? DevRoot,
    int DevPort,
    string? RemoteUrl,
    string? LocalBuildTarget = null,
    string? Notice = null
);

/// <summary>
/// Side-effect boundary for HMI mode selection so configuration rules remain pure.
/// </summary>
public sealed class WebHostProbes
{
    public string BaseDirectory { get; init; } = AppContext.BaseDirectory;
    /// <summary>
    /// Defaults to checking whether Program's assembly contains the manifest resource named by
    /// EmbeddedWebHost.ResourceName.
    /// </summary>
    public Func<bool> EmbeddedHmiAvailable { get; init; } = ProbeEmbeddedHmi;
    public Func<string?> ResolveNpm { get; init; } = ResolveNpmFromPath;
    public Func<string, bool> FileExists { get; init; } = File.Exists;
    public Func<string, bool> DirectoryExists { get; init; } = Directory.Exists;
    public Func<string, string?> GetEnvironmentVariable { get; init; } = Environment.GetEnvironmentVariable;

    public static bool ProbeEmbeddedHmi() =>
        typeof(Program).Assembly.GetManifestResourceInfo(EmbeddedWebHost.ResourceName) is not null;

    private static string? ResolveNpmFromPath()
    {
        // On Windows the three names are tried in this order inside each PATH directory. The first
        // existing file, in PATH order, wins.
        string[] candidates = OperatingSystem.IsWindows()
            ? ["npm.cmd", "npm.exe", "npm.ps1"]
            : ["npm"];

        // Reads the real process PATH, not GetEnvironmentVariable, so a test that needs a
        // different npm result replaces the whole ResolveNpm delegate.
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path)) return null;

        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var candidate in candidates)
            {
                string full;
                // Quotes are stripped from each PATH entry. An entry that Path.Combine rejects
                // with ArgumentException is skipped instead of ending the search.
                try { full = Path.Combine(directory.Trim('"'), candidate); }
                catch (ArgumentException) { continue; }

                if (File.Exists(full)) return full;
            }
        }

        return null;
    }
}

/// <summary>
/// Resolves the effective HMI delivery mode.
/// </summary>
public static class WebHostModeResolver
{
    public const string ModeKey = "Web:Mode";
    public const string DevRootKey = "Web:DevRoot";
    public const string DevPortKey = "Web:DevPort";
    public const string WebUrlKey = "WebUrl";
    public const string ProjectRootKey = "Web:ProjectRoot";

    public const string DevPortEnvironmentVariable = "RV_WEB_DEV_PORT";
    public const int DefaultDevPort = 5173;
    public const string WorkspaceWebFolder = "dalnebex-web";

    /// <summary>
    /// The two markers differ only in letter case, so either spelling of the file is found on a
    /// case-sensitive file system.
    /// </summary>
    private static readonly string[] RepositoryMarkers =
    [
        Path.Combine("HMI", "node_modules", ".bin", "tsc.CMD"),
        Path.Combine("HMI", "node_modules", ".bin", "tsc.cmd")
    ];

    private enum RequestedMode
    {
        Auto,
        Dev,
        Embedded,
        LocalBuild,
        Remote,
        Off
    }

    /// <summary>
    /// Resolves the HMI project source for the current process.
    /// </summary>
    public static string? ResolveProjectRoot(string? fromCommandLine, IConfiguration configuration)
    {
        // A command-line value takes precedence over configuration. A relative path is resolved
        // against the current working directory.
        if (!string.IsNullOrWhiteSpace(fromCommandLine))
            return Path.GetFullPath(fromCommandLine.Trim());

        var fromIni = configuration[WebProjectRootSetting.Key]?.Trim();
        if (!string.IsNullOrWhiteSpace(fromIni))
            return Path.GetFullPath(fromIni);

        return null;
    }

    /// <summary>
    /// Chooses the active HMI source.
    /// </summary>
    public static WebHostSelection Resolve(
        IConfiguration configuration,
        string? projectRoot = null,
        WebHostProbes? probes = null)
    {
        probes ??= new WebHostProbes();

        var requested = ParseRequestedMode(configuration[ModeKey]);
        // The port is parsed eagerly, so an invalid port throws in every mode, including off.
        var port = ResolveDevPort(configuration, probes);
        var remoteUrl = configuration[WebUrlKey]?.Trim();
        // Lazy evaluation matters because FindWebRoot throws when Web:DevRoot lacks a
        // package.json. Only the dev and auto branches touch these values, so the other modes are
        // not affected by a broken dev configuration.
        var webRoot = new Lazy<string?>(() => FindWebRoot(configuration, projectRoot, probes));
        var npm = new Lazy<string?>(probes.ResolveNpm);

        switch (requested)
        {
            case RequestedMode.LocalBuild:
                // The target must hold the web index file and a manifest with a recorded
                // BuildGeneration. Any missing piece is raised as IOException so that the catch
                // below handles it.
                var target = configuration[WebHostDeliveryResolver.LocalBuildTargetKey];
                try
                {
                    if (string.IsNullOrWhiteSpace(target))
                        throw new IOException(@"No local delivery target is known; select one in dalnebex.Admin or set Web:LocalBuildTarget.");
                    LocalBuildFiles.Validate(Path.Combine(target, ApiHost.WebIndexFile));
                    if (RepoSync.ReadManifest(target)?.BuildGeneration is null)
                        throw new IOException("Package must provide EntityViewer and iRealityTable from one recorded checkout.");
                    return new WebHostSelection(WebHostMode.LocalBuild, null, port, null,
                        Path.GetFullPath(target));
                }
                catch (Exception exception) when (exception is IOException
                    or UnauthorizedAccessException or ArgumentException or JsonException)
                {
                    const string reason = @"dalnebex HMI is unavailable";
                    return probes.EmbeddedHmiAvailable()
                        ? new WebHostSelection(WebHostMode.Embedded, null, port, null, null, reason)
                        : new WebHostSelection(WebHostMode.Remote, null, port, WebHostDeliveryResolver.DefaultRemoteUrl, null, reason);
                }

            case RequestedMode.Off:
                return new WebHostSelection(WebHostMode.ApiOnly, null, port, null);

            case RequestedMode.Dev:
                // Explicit dev mode requires both values to be present. The message lists each
                // one, found or missing, so the user can see which is absent.
                if (webRoot.Value is null || npm.Value is null)
                {
                    throw new InvalidOperationException(
                        @"Web:Mode=dev requires both a local dalnebex web project and npm." +
                        (webRoot.Value is null ? "\n  Web project: " + DescribeWebRootSearch(configuration, projectRoot, probes) + "." : $"\n  Web project: {webRoot.Value}") +
                        (npm.Value is null ? "\n  npm: not found on PATH." : $"\n  npm: {npm.Value}") +
                        "\nInstall Node.js LTS, select a prepared project, or use Web:Mode=auto|embedded|remote|off.");
                }
                return new WebHostSelection(WebHostMode.Dev, webRoot.Value, port, null);

            case RequestedMode.Embedded:
                if (!probes.EmbeddedHmiAvailable())
                {
                    throw new InvalidOperationException(
                        "Web:Mode=embedded requires HMI assets compiled into dalnebex.Connect. " +
                        "Rebuild dalnebex.Connect after building the HMI, RTable, and Entity-Viewer before MSBuild embeds those web dist folders.");
                }
                return new WebHostSelection(WebHostMode.Embedded, null, port, null);

            case RequestedMode.Remote:
                if (!IsAbsoluteHttpUrl(remoteUrl))
                {
                    throw new InvalidOperationException(
                        "Web:Mode=remote requires Web:WebUrl (or WebUrl) to be an absolute http(s) URL." +
                        (string.IsNullOrWhiteSpace(remoteUrl) ? " WebUrl is empty." : $" Current value: {remoteUrl}."));
                }
                return new WebHostSelection(WebHostMode.Remote, null, port, remoteUrl);

            default:
                var suggested = webRoot.Value;
                if (suggested is not null && npm.Value is not null &&
                    probes.DirectoryExists(Path.Combine(suggested, "node_modules")))
                {
                    return new WebHostSelection(WebHostMode.Dev, suggested, port, null);
                }
                if (probes.EmbeddedHmiAvailable())
                    return new WebHostSelection(WebHostMode.Embedded, null, port, null);
                if (IsAbsoluteHttpUrl(remoteUrl) && !IsLoopback(remoteUrl))
                    return new WebHostSelection(WebHostMode.Remote, null, port, remoteUrl);

                return new WebHostSelection(WebHostMode.ApiOnly, null, port, null);
        }
    }

    /// <summary>
    /// Finds the root of the HMI project associated with this API executable.
    /// Searching upwards from the build output makes the run-from-bin workspace layout
    /// self-configuring.
    /// </summary>
    public static string? FindWebRoot(IConfiguration configuration, string? projectRoot = null, WebHostProbes? probes = null)
    {
        probes ??= new WebHostProbes();
        var configured = configuration[DevRootKey]?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var path = Path.GetFullPath(configured);
            if (!probes.FileExists(Path.Combine(path, "package.json")))
            {
                throw new InvalidOperationException(
                    @"Web:DevRoot points to a directory without a dalnebex package.json: " + path +
                    @". Point it at the dalnebex HMI project folder (for example <your project>\HMI).");
            }
            return path;
        }

        if (!string.IsNullOrWhiteSpace(projectRoot))
        {
            // The workspace candidate is <projectRoot>/dalnebex-web. It counts only when it has a
            // package.json; otherwise the search continues.
            var configurationRoot = Path.Combine(Path.GetFullPath(projectRoot), WorkspaceWebFolder);
            if (probes.FileExists(Path.Combine(configurationRoot, "package.json")))
                return configurationRoot;
        }

        return FindRepositoryWebRoot(probes);
    }

    public static string? FindRepositoryWebRoot(WebHostProbes? probes = null)
    {
        probes ??= new WebHostProbes();
        // Walks from the base directory up to the file-system root. The first ancestor with a
        // marker under HMI/node_modules/.bin yields that ancestor's HMI folder.
        for (var directory = new DirectoryInfo(probes.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            foreach (var marker in RepositoryMarkers)
            {
                var candidate = Path.Combine(directory.FullName, marker.Replace('/', Path.DirectorySeparatorChar));
                if (probes.FileExists(candidate)) return Path.Combine(directory.FullName, "HMI");
            }
        }
        return null;
    }

    public static int ResolveDevPort(IConfiguration configuration, WebHostProbes? probes = null)
    {
        probes ??= new WebHostProbes();
        // The environment variable overrides the configuration value. A value that is set but
        // invalid throws; it does not fall back to configuration or to the default.
        var environmentPort = probes.GetEnvironmentVariable(DevPortEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentPort))
            return ParsePort(environmentPort, DevPortEnvironmentVariable);

        var iniPort = configuration[DevPortKey];
        if (!string.IsNullOrWhiteSpace(iniPort)) return ParsePort(iniPort, DevPortKey);
        return DefaultDevPort;
    }

    /// <summary>
    /// Accepts a trimmed integer from 1 to 65535. For example, " 5174 " gives 5174, while "0" and
    /// "70000" throw.
    /// </summary>
    private static int ParsePort(string value, string source) =>
        int.TryParse(value.Trim(), out var port) && port is > 0 and <= 65535
            ? port
            : throw new InvalidOperationException($@"{source} is not a valid TCP port: {value}.");

    /// <summary>
    /// Builds only the text used in the dev-mode error. It does not search or check the file
    /// system.
    /// </summary>
    private static string DescribeWebRootSearch(IConfiguration configuration, string? projectRoot, WebHostProbes probes)
    {
        var explicitRoot = configuration[DevRootKey];
        if (!string.IsNullOrWhiteSpace(explicitRoot))
            return $@"configured Web:DevRoot = {explicitRoot}";

        var projectCandidate = string.IsNullOrWhiteSpace(projectRoot)
            ? @"no Web:ProjectRoot / WORKSPACE argument"
            : $@"{Path.Combine(Path.GetFullPath(projectRoot), WorkspaceWebFolder)}";

        return $@"searched {projectCandidate} for {string.Join(" or ", RepositoryMarkers)} and upwards from {probes.BaseDirectory}";
    }

    private static bool IsAbsoluteHttpUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;

    private static RequestedMode ParseRequestedMode(string? value)
    {
        // A missing or blank mode means auto. Other values are trimmed and matched
        // case-insensitively, so "Local-Build" maps to LocalBuild. An unknown value throws.
        if (string.IsNullOrWhiteSpace(value)) return RequestedMode.Auto;

        return value.Trim().ToLowerInvariant() switch
        {
            "auto" => RequestedMode.Auto,
            "dev" => RequestedMode.Dev,
            "embedded" => RequestedMode.Embedded,
            "localbuild" or "local-build" => RequestedMode.LocalBuild,
            "remote" => RequestedMode.Remote,
            "off" => RequestedMode.Off,
            _ => throw new InvalidOperationException(
                $@"Invalid {ModeKey} value '{value}'. Use auto, dev, embedded, localbuild, remote, or off.")
        };
    }
}
