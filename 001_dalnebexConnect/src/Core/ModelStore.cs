/*
 * Saves uploaded model streams into a resolved models directory, gives each save a revision and
 * records the saved model's URL as project_model_url in a settings JSON file.
 * ModelStoreLayoutResolver uses configuration and the web host selection to decide where models
 * are written, where settings live and which URL prefix they get. Outside Dev mode, or in Dev mode
 * without a dev root, models go to a private-models folder under the data root. In Dev mode it
 * picks a project from a configured model root, a named project, the project recorded in settings,
 * or the only project on disk; otherwise it returns a layout with no models directory and a
 * reason. ModelStore writes each upload to a temp file and renames it over the target under a
 * per-name lock, then bumps the revision and rewrites settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace dalnebex.Connect.Core;

/// <summary>
/// Stores uploaded <c>*.dalnebex</c> models in the layout's models directory, counts their
/// revisions and points settings.json at the most recently saved model.
/// </summary>
public sealed class ModelStore
{
    /// <summary>
    /// Platform-dependent set of characters that SanitizeModelName replaces with '_'.
    /// </summary>
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

    private readonly ModelStoreLayout _layout;
    private readonly ModelRevisionStore _revisions;
    /// <summary>
    /// One semaphore per sanitized file name, compared case-insensitively, so "A.dalnebex" and
    /// "a.dalnebex" share a lock; entries are added on first save and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _writeLocks =
        new(StringComparer.OrdinalIgnoreCase);

    public ModelStore(ModelStoreLayout layout)
    {
        _layout = layout;
        _revisions = new ModelRevisionStore(layout.DataRoot);
        // Only a models directory under the data root is created here; a workspace destination is
        // created on demand by SaveModelAsync.
        if (_layout.ModelsDir is not null && !IsWorkspaceDestination)
            Directory.CreateDirectory(_layout.ModelsDir);
    }

    /// <summary>
    /// Resolves the layout for ApiOnly mode, which Resolve always sends down its non-Dev branch:
    /// the data root's private-models folder.
    /// </summary>
    public ModelStore(Microsoft.Extensions.Configuration.IConfiguration configuration)
        : this(ModelStoreLayoutResolver.Resolve(
            configuration,
            new WebHostSelection(WebHostMode.ApiOnly, null, 5173, null, null, null),
            PlatformPaths.ResolveDataRoot(configuration)))
    {
    }

    public string RootDir => _layout.DataRoot;

    public string? ModelsDir => _layout.ModelsDir;

    public string SettingsPath => _layout.SettingsPath;

    public ModelStoreLayout Layout => _layout;

    /// <summary>True when the models directory lies outside the data root, i.e. in a project workspace.</summary>
    private bool IsWorkspaceDestination =>
        _layout.ModelsDir is not null &&
        !_layout.ModelsDir.StartsWith(_layout.DataRoot, StringComparison.OrdinalIgnoreCase);

    public static string SanitizeModelName(string name)
    {
        // Path.GetFileName drops any directory part, so "../x/y" becomes "y"; null or blank input
        // becomes "model". For example, on Windows "a*b" becomes "a_b.dalnebex".
        var safe = Path.GetFileName(name ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(safe))
            safe = "model";

        foreach (var invalid in InvalidNameChars)
            safe = safe.Replace(invalid, '_');

        // The extension check ignores case, so "Plan.DALNEBEX" is kept as it is.
        if (!safe.EndsWith(".dalnebex", StringComparison.OrdinalIgnoreCase))
            safe += ".dalnebex";

        return safe;
    }

    public async Task<ModelDescriptor> SaveModelAsync(string name, Stream content, CancellationToken ct = default)
    {
        // A null models directory means the resolver found no destination, and its reason is
        // passed on to the caller.
        var modelsDir = _layout.ModelsDir
            ?? throw new ModelStorageUnavailableException(
                _layout.UnavailableReason ?? "Model storage is not available for this host.", null);

        try
        {
            // Repeated on every save because workspace destinations are not created in the
            // constructor.
            Directory.CreateDirectory(modelsDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new ModelStorageUnavailableException(
                "The models directory " + modelsDir + " could not be created: " + ex.Message, ex);
        }

        var fileName = SanitizeModelName(name);
        var target = Path.Combine(modelsDir, fileName);
        // The GUID keeps concurrent or leftover temp files apart, and keeping the temp file in the
        // target directory makes the later Move a rename in the same directory.
        var tmp = $"{target}.{Guid.NewGuid():N}.tmp";

        // The lock covers the write, the revision bump and the settings update for one file name;
        // saves under different names run in parallel. WaitAsync sits outside the try, so a
        // cancelled wait never releases a lock it did not take.
        var gate = _writeLocks.GetOrAdd(fileName, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            try
            {
                // The stream is disposed before File.Move because the file must be closed to be
                // renamed.
                await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await content.CopyToAsync(fs, ct);
                }

                // Overwriting replaces an earlier model with the same name, and the upload only
                // reaches the target name once it is fully written.
                File.Move(tmp, target, true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or DirectoryNotFoundException)
            {
                // Permission and missing-directory errors become ModelStorageUnavailableException
                // after the temp file is removed.
                TryDelete(tmp);
                throw new ModelStorageUnavailableException(
                    "The models directory " + modelsDir + " is not writable: " + ex.Message, ex);
            }
            catch
            {
                // Any other failure, cancellation included, removes the temp file and rethrows the
                // original exception.
                TryDelete(tmp);
                throw;
            }

            // The revision and settings change only after the file has been moved into place; the
            // revision is formatted with the invariant culture.
            var modelUrl = _layout.UrlFor(fileName);
            var revision = _revisions.Next(fileName).ToString(CultureInfo.InvariantCulture);
            // Every successful save makes this model the one that settings point to.
            await UpdateDefaultModelAsync(modelUrl, ct);
            return new ModelDescriptor(fileName, modelUrl, revision);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads the current revision without advancing it and does not check that the file exists.
    /// </summary>
    public ModelDescriptor Describe(string fileName) =>
        new(fileName, _layout.UrlFor(fileName), _revisions.CurrentText(fileName));

    /// <summary>
    /// Returns an empty list when there is no models directory, when it is missing, or when
    /// enumeration fails with an IO or access error; names are sorted ignoring case.
    /// </summary>
    public IReadOnlyList<ModelDescriptor> ListModels()
    {
        var modelsDir = _layout.ModelsDir;
        if (modelsDir is null || !Directory.Exists(modelsDir))
            return Array.Empty<ModelDescriptor>();

        try
        {
            return Directory.EnumerateFiles(modelsDir, "*.dalnebex", SearchOption.TopDirectoryOnly)
                .Select(path => Path.GetFileName(path))
                .OrderBy(fileName => fileName, StringComparer.OrdinalIgnoreCase)
                .Select(Describe)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<ModelDescriptor>();
        }
    }

    /// <summary>
    /// Best-effort cleanup: failures are swallowed so they never hide the exception being handled.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any failure, such as missing or malformed JSON or a non-string property, yields null.
    /// </summary>
    public string? GetActiveModelUrl()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return document.RootElement.TryGetProperty("project_model_url", out var element)
                ? element.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task UpdateDefaultModelAsync(string modelUrl, CancellationToken ct)
    {
        // Starts from the existing settings so that other keys are kept; unreadable or invalid
        // content, or a JSON null, leaves the dictionary empty and those keys are lost.
        var settings = new Dictionary<string, JsonElement>();
        try
        {
            if (File.Exists(SettingsPath))
            {
                var existing = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                    await File.ReadAllTextAsync(SettingsPath, ct));
                if (existing is not null)
                    settings = existing;
            }
        }
        catch
        {
        }

        // Only project_model_url is set; every other entry is written back unchanged.
        settings["project_model_url"] = JsonSerializer.SerializeToElement(modelUrl);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        // In Dev mode the settings file sits in <webRoot>/models, which may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        await File.WriteAllTextAsync(SettingsPath, json, ct);
    }
}

/// <summary>
/// Where published revisions are written and how their public URLs are composed. Standalone
/// serves the data root's own models folder; On-line mode writes into a project of the
/// producer's webserver directory.
/// </summary>
public sealed record ModelStoreLayout(
    string DataRoot,
    string SettingsPath,
    string? ModelsDir,
    string UrlPrefix,
    string? UnavailableReason,
    string? UnavailableSummary = null,
    bool UnavailableIsNormal = false)
{
    /// <summary>
    /// Public URL for a stored <c>*.dalnebex</c> revision in this layout's host.
    /// </summary>
    public string UrlFor(string fileName) => UrlPrefix + '/' + fileName;
}

/// <summary>
/// Resolves the <see cref="ModelStoreLayout"/> for the host the Connector actually serves.
/// </summary>
public static partial class ModelStoreLayoutResolver
{
    public const string ModelRootKey = "Web:ModelRoot";
    public const string ProjectKey = "Web:Project";
    public const string PrivateModelsPrefix = "private-models";
    public const string ModelsFolderName = "models";

    /// <summary>
    /// Tried in order against the web root's parent, and the first existing directory wins.
    /// </summary>
    private static readonly string[] ProjectsDirCandidates =
        [Path.Combine("..", "server", "projects"), Path.Combine("..", "projects"), "projects"];

    public static ModelStoreLayout Resolve(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        WebHostSelection selection,
        string dataRoot,
        Func<string, bool>? directoryExists = null,
        Func<string, IEnumerable<string>>? enumerateDirectories = null)
    {
        // Makes the data root absolute, so a relative path is resolved against the current working
        // directory.
        dataRoot = Path.GetFullPath(dataRoot);

        // Example: dataRoot "/d" gives models in "/d/private-models" and URLs like
        // "private-models/a.dalnebex".
        if (selection.Mode != WebHostMode.Dev || string.IsNullOrWhiteSpace(selection.DevRoot))
        {
            return new ModelStoreLayout(dataRoot,
                Path.Combine(dataRoot, Configuration.ModelSettingsFile),
                Path.Combine(dataRoot, PrivateModelsPrefix),
                PrivateModelsPrefix,
                UnavailableReason: null);
        }

        // Callers can supply their own directory probes; otherwise the real file system is used.
        directoryExists ??= Directory.Exists;
        enumerateDirectories ??= path => Directory.EnumerateDirectories(path);

        var webRoot = Path.GetFullPath(selection.DevRoot);
        // In Dev mode the settings path is always under the web root, whichever project is chosen.
        var settingsPath = Path.Combine(webRoot, ModelsFolderName, Configuration.ModelSettingsFile);
        var (modelsDir, urlPrefix, unavailableReason, unavailableSummary, unavailableIsNormal) =
            ResolveDevTarget(configuration, webRoot, settingsPath, directoryExists, enumerateDirectories);
        // Without a target the prefix falls back to private-models, and the null ModelsDir makes
        // SaveModelAsync throw.
        return new ModelStoreLayout(dataRoot, settingsPath, modelsDir, urlPrefix ?? PrivateModelsPrefix,
            unavailableReason, unavailableSummary, unavailableIsNormal);
    }

    /// <summary>
    /// On-line mode targets a project's models folder, given directly by <see cref="ModelRootKey"/>
    /// or found in the projects tree next to the web root.
    /// </summary>
    private static (string? ModelsDir, string? UrlPrefix, string? Reason, string? Summary, bool IsNormalSummary)
        ResolveDevTarget(
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            string webRoot,
            string settingsPath,
            Func<string, bool> directoryExists,
            Func<string, IEnumerable<string>> enumerateDirectories)
    {
        // Both settings are trimmed, and blank values count as absent.
        var requestedProject = configuration[ProjectKey]?.Trim();
        var directModelRoot = configuration[ModelRootKey]?.Trim();

        // A directly configured model root is used as the models directory itself.
        if (!string.IsNullOrWhiteSpace(directModelRoot))
        {
            // A relative model root resolves against the current working directory, and its
            // existence is not checked.
            var directTarget = Path.GetFullPath(directModelRoot);
            var projectSegment = requestedProject;
            // Example: "/w/projects/alpha/models" with no project named gives segment "alpha" and
            // prefix "projects/alpha"; a folder not named models needs Web:Project.
            if (string.IsNullOrWhiteSpace(projectSegment) &&
                string.Equals(Path.GetFileName(directTarget), ModelsFolderName, StringComparison.OrdinalIgnoreCase))
            {
                projectSegment = Path.GetFileName(Path.GetDirectoryName(directTarget) ?? string.Empty);
            }

            if (string.IsNullOrWhiteSpace(projectSegment))
            {
                return (null, null,
                    $"{ModelRootKey}={directTarget} has no project to name revision URLs. " +
                    $"Start the Connector with {ProjectKey}=<project-folder>, or point the model root at the " +
                    $"\"{ModelsFolderName}\" folder inside a project.",
                    "EnvironmentControl is on DEV (On-line) Connector · project not named", false);
            }

            return (directTarget, "projects/" + projectSegment, null, null, false);
        }

        // A root path such as "/" has no parent, so no projects tree can be found.
        var parent = Path.GetDirectoryName(webRoot);
        if (string.IsNullOrWhiteSpace(parent))
        {
            return (null, null,
                $"The web root \"{webRoot}\" has no parent directory, so its projects tree cannot " +
                $"be located. Start the Connector with {ModelRootKey}=<web-root> instead.",
                "EnvironmentControl is on DEV (On-line) Connector · web root has no parent", false);
        }

        // Example: web root "/a/b/web" tries "/a/b/../server/projects", "/a/b/../projects" and
        // "/a/b/projects".
        var projectsRoot = ProjectsDirCandidates
            .Select(candidate => Path.Combine(parent, candidate))
            .FirstOrDefault(directoryExists);
        if (projectsRoot is null)
        {
            return (null, null,
                "No Web/server/projects directory is reachable next to the web root (looked in: " +
                string.Join(", ", ProjectsDirCandidates.Select(c => $"\"{Path.Combine(parent, c)}\"")) +
                "). Point the Connector at a project with " + ModelRootKey +
                "=<web-root> " + ProjectKey + "=<project-folder>, or restore the Web directory.",
                "EnvironmentControl is on DEV (On-line) Connector · projects directory missing", false);
        }

        // A named project must exist as a folder; its models subfolder is not checked.
        if (!string.IsNullOrWhiteSpace(requestedProject))
        {
            var projectRoot = Path.Combine(projectsRoot, requestedProject);
            return directoryExists(projectRoot)
                ? (Path.Combine(projectRoot, ModelsFolderName),
                    "projects/" + requestedProject, null, null, false)
                : (null, null,
                    $"{ProjectKey}=\"{requestedProject}\" was not found under {projectsRoot}.",
                    "EnvironmentControl is on DEV (On-line) Connector · project \"" + requestedProject + "\" missing",
                    false);
        }

        // Enumeration errors give an empty list, and sorting keeps the listed names in a stable
        // order.
        var candidates = SafeEnumerate(enumerateDirectories, projectsRoot)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The project in use is recorded in settings.json beside the model, so a restarted
        // Connector can keep serving it without being told again.
        var recorded = ReadActiveProject(settingsPath);
        // The recorded project is used only while it still exists as a folder; the match ignores
        // case, but the path uses the recorded spelling.
        if (recorded is not null && candidates.Contains(recorded, StringComparer.OrdinalIgnoreCase))
            return (Path.Combine(projectsRoot, recorded, ModelsFolderName),
                "projects/" + recorded, null, null, false);

        // A single project is chosen without being named.
        if (candidates.Length == 1)
            return (Path.Combine(projectsRoot, candidates[0], ModelsFolderName),
                "projects/" + candidates[0], null, null, false);

        // With several projects none is chosen; IsNormalSummary marks this as an expected state
        // that waits for Web:Project.
        if (candidates.Length > 0)
        {
            var names = string.Join(", ", candidates.Select(p => $"\"{p}\""));
            var reason = $"On-line mode found the projects {names}. " +
                $"They live under {projectsRoot}. Start the Connector with {ProjectKey}=<name> to choose one," +
                " mirroring the project chosen for the Unity Editor.";
            return (null, null, reason,
                $"EnvironmentControl is on DEV (On-line) Connector · {candidates.Length} projects",
                IsNormalSummary: true);
        }

        // An empty projects folder is also reported as a normal state rather than an error.
        return (null, null,
            $"\"{projectsRoot}\" contains no project folders. Create Web/server/projects/<name>.web/ " +
            $"(the Unity Editor can do this) or start the Connector with {ModelRootKey}=<web-root>.",
            "EnvironmentControl is on DEV (On-line) Connector · no projects", true);
    }

    private static string[] SafeEnumerate(Func<string, IEnumerable<string>> enumerate, string path)
    {
        // Only IO and access errors become an empty result; any other exception propagates.
        try { return enumerate(path).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Reads the publisher's active project from its settings.json, if the file is consistent.</summary>
    private static string? ReadActiveProject(string settingsPath)
    {
        try
        {
            if (!File.Exists(settingsPath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (!document.RootElement.TryGetProperty("project_model_url", out var element)) return null;

            var value = element.GetString();
            if (string.IsNullOrWhiteSpace(value)) return null;

            // Example: "/projects/alpha/a.dalnebex" becomes "projects/alpha/a.dalnebex", whose
            // second segment "alpha" is returned; "projects/alpha" alone has fewer than three
            // segments and yields null.
            var normalized = value.Replace('\\', '/').TrimStart('/');
            if (!normalized.StartsWith("projects/", StringComparison.OrdinalIgnoreCase)) return null;

            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 3 ? parts[1] : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
