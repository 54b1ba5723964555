using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Core;

/// <summary>
/// A project folder offered because a running dev server reported a checkout beside it.
/// </summary>
public sealed record WebProjectOffer(string ProjectRoot, string DevRoot, int DevPort,
    string ConfiguredProjectRoot, WebHostMode Mode)
{
    /// <summary>The server found a checkout, but the configured project is a different one.</summary>
    public bool IsConflict => !string.IsNullOrWhiteSpace(ConfiguredProjectRoot);
}

/// <summary>
/// Project offers surfaced at runtime. Written from one thread and read from another; the
/// reference swap makes reading one race-free without a lock.
/// </summary>
public sealed class WebProjectOfferState
{
    /// <summary>
    /// Publish swaps in a whole list, so a reader sees either the old list or the new one. This
    /// only holds while a published list is never changed afterwards.
    /// </summary>
    private volatile IReadOnlyList<WebProjectOffer> _offers = Array.Empty<WebProjectOffer>();

    public IReadOnlyList<WebProjectOffer> Offers => _offers;

    public bool HasOffer => _offers.Count > 0;

    /// <summary>
    /// A null argument publishes an empty list, so Offers is never null.
    /// </summary>
    public void Publish(IReadOnlyList<WebProjectOffer> offers) => _offers = offers ?? Array.Empty<WebProjectOffer>();
}

/// <summary>
/// Turns a dev-server identity into an offer about the project, if there is one.
/// </summary>
public static partial class WebProjectOfferPlanner
{
    /// <summary>
    /// Whether a host in this mode can take a project offer at all.
    /// </summary>
    public static bool AppliesTo(WebHostMode mode)
        => mode is WebHostMode.Embedded or WebHostMode.ApiOnly;

    /// <summary>
    /// Evaluates one answer from a running server. An answer from another kind of server, a
    /// missing answer, or one without a root produces no offer.
    /// </summary>
    /// <param name="configuredProjectRoot">
    /// The root already configured, or null. An offer has to change something; offering the
    /// project that is already configured would be noise.
    /// </param>
    public static WebProjectOffer? Evaluate(WebHostMode mode, string? configuredProjectRoot,
        DevServerIdentity? identity, int devPort)
    {
        // Dev and any other mode never get an offer.
        if (!AppliesTo(mode)) return null;
        if (identity == null
            || !string.Equals(identity.Server, DevServerSupervisor.ViteIdentity, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(identity.Root))
            return null;

        // The offered project is the parent of the "Dev" folder the server reports. For example, a
        // root of "C:\repo\Dev" offers "C:\repo".
        var projectRoot = ProjectRootOf(identity.Root);
        if (projectRoot == null) return null;

        // A blank or whitespace configured root counts as none, so the offer is not a conflict.
        var configured = string.IsNullOrWhiteSpace(configuredProjectRoot)
            ? null : Path.GetFullPath(configuredProjectRoot.Trim());
        if (configured is not null && SamePath(configured, projectRoot)) return null;

        // When configured is null, IsConflict is false. Otherwise the offer replaces that root.
        return new WebProjectOffer(projectRoot, Path.GetFullPath(identity.Root), devPort, configured, mode);
    }

    /// <summary>
    /// The folder a dev checkout sits in. Null when the path is not a dev checkout at all.
    /// </summary>
    public static string? ProjectRootOf(string devRoot)
    {
        if (string.IsNullOrWhiteSpace(devRoot)) return null;
        string full;
        try { full = Path.GetFullPath(devRoot.Trim()); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }

        // Trailing separators are trimmed first; otherwise GetFileName("/src/Dev/") would return
        // "" instead of "Dev".
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        if (!string.Equals(name, "Dev", StringComparison.OrdinalIgnoreCase)) return null;
        // The result is the parent of the trimmed path, with no trailing separator.
        return Path.GetDirectoryName(trimmed);
    }

    /// <summary>
    /// Compares two paths after workspace path normalization.
    /// </summary>
    public static bool SamePath(string left, string right)
        => string.Equals(DevServerSupervisor.NormalizeWorkspacePath(left),
            DevServerSupervisor.NormalizeWorkspacePath(right), StringComparison.Ordinal);
}

/// <summary>
/// Sets the project root in the settings file. Rewrites only that one key and keeps the rest
/// of the file.
/// </summary>
public static partial class WebProjectRootSetting
{
    public const string Section = "Web";
    public const string Property = "ProjectRoot";

    public static string? Write(string path, string projectRoot)
        => Mutate(path, root =>
        {
            if (root[Section] is not JsonObject section)
            {
                section = new JsonObject();
                root[Section] = section;
            }
            // Stored as a full path, so a relative argument resolves against the current directory
            // at the time of writing.
            section[Property] = Path.GetFullPath(projectRoot);
        });

    /// <summary>
    /// Removes the key rather than writing "" or null. An empty string would read as a
    /// configured (invalid) path on every start.
    /// </summary>
    public static string? Clear(string path)
        => Mutate(path, root =>
        {
            // A missing section leaves nothing to remove, but Mutate still writes the file. A
            // missing file is created as an empty object.
            if (root[Section] is JsonObject section) section.Remove(Property);
        });

    /// <summary>
    /// Every settings edit goes through here. Returns null on success, otherwise an error message.
    /// </summary>
    internal static string? Mutate(string path, Action<JsonObject> change)
    {
        try
        {
            // A file holding an array or a scalar parses to a non-object, becomes null here and is
            // reported below. A parse error lands in the catch.
            var root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                : new JsonObject();
            if (root == null) return "Could not save settings to " + path + ": the file is not a JSON object";

            change(root);
            // The whole document is re-serialized with indentation, so the original formatting is
            // not kept.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return null;
        }
        catch (Exception ex)
        {
            return "Could not save settings to " + path + ": " + ex.Message;
        }
    }

    /// <summary>
    /// The configured value, or null when the file is missing, broken or has no real value.
    /// Never throws: a damaged settings file is reported as "not set", not as a crash.
    /// </summary>
    public static string? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return null;
            // A section that is not an object, or a non-string value, throws here. The catch turns
            // that into null.
            var value = root[Section]?[Property]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }
}
