using System;
using System.Collections.Generic;
using System.IO;

namespace dalnebex.Connect.Core;

/// <summary>
/// One path shown on the workspace page. Nullable fields carry what only some rows have.
/// </summary>
public sealed record WebRuntimePath(string Key, string Label, string Path,
    string? UnavailableReason = null, string? Note = null,
    string? UnavailableSummary = null, bool UnavailableIsNormal = false);

/// <summary>
/// Runtime facts for the workspace page, built from plain values.
/// </summary>
public sealed class WebRuntimeInfo
{
    private readonly Lazy<string> _workspaceId;

    public WebRuntimeInfo(WebHostSelection selection, RuntimeLayout layout,
        ModelStoreLayout modelLayout, int connectPort)
    {
        Selection = selection;
        Layout = layout;
        ModelLayout = modelLayout;
        ConnectPort = connectPort;
        // Lazy defers WorkspaceId.Compute until WorkspaceIdentity is first read, and then runs it
        // only once.
        _workspaceId = new Lazy<string>(() => WorkspaceId.Compute(layout.WorkspaceRoot));
    }

    public WebHostSelection Selection { get; }
    public RuntimeLayout Layout { get; }
    public ModelStoreLayout ModelLayout { get; }
    public int ConnectPort { get; }

    public WebHostMode Mode => Selection.Mode;

    /// <summary>Stable identifier for the mode, for markup that needs one without parsing the label.</summary>
    public string ModeId => ModeIdOf(Mode);

    /// <summary>Human readable mode name. Never blank, even for a value added after this was written.</summary>
    public string ModeLabel => ModeLabelOf(Mode);

    public string? WorkspaceRoot => Layout.WorkspaceRoot;
    public bool HasWorkspace => !string.IsNullOrWhiteSpace(WorkspaceRoot);

    /// <summary>
    /// Short, stable identity for this workspace, shown next to the full path. Computed once
    /// from the workspace root.
    /// </summary>
    public string WorkspaceIdentity => _workspaceId.Value;

    /// <summary>
    /// Where the viewer for this server is reached. Null where the server has none.
    /// </summary>
    public string? ViewerUrl => Mode switch
    {
        WebHostMode.Dev or WebHostMode.Embedded or WebHostMode.LocalBuild => BrowserUrl.Base(ConnectPort),
        WebHostMode.Remote => Selection.RemoteUrl,
        _ => null
    };

    public IReadOnlyList<WebRuntimePath> Paths()
    {
        var paths = new List<WebRuntimePath>();
        // The workspace row appears only when a non-blank root exists. The other four rows are
        // always added, in this order.
        if (HasWorkspace)
            paths.Add(new WebRuntimePath("workspace", "Workspace", WorkspaceRoot!));

        paths.Add(new WebRuntimePath("modelsDir", "Models", ModelLayout.ModelsDir,
            ModelLayout.UnavailableReason,
            Mode == WebHostMode.LocalBuild ? "using the copy shipped with this build" : null,
            ModelLayout.UnavailableSummary,
            ModelLayout.UnavailableIsNormal));
        paths.Add(new WebRuntimePath("dataRoot", "Data", Layout.DataRoot));
        paths.Add(new WebRuntimePath("configDir", "Config", Layout.ConfigDirectory));
        paths.Add(new WebRuntimePath("settingsPath", "Settings file", ModelLayout.SettingsPath));
        return paths;
    }

    /// <summary>
    /// The id is the lowercased enum name, so LocalBuild becomes "localbuild" and renaming a member
    /// changes its id. Invariant lowercasing keeps it the same under every culture.
    /// </summary>
    public static string ModeIdOf(WebHostMode mode) => mode.ToString().ToLowerInvariant();

    public static string ModeLabelOf(WebHostMode mode) => mode switch
    {
        WebHostMode.Dev => "Dev",
        WebHostMode.Embedded => "Editor",
        WebHostMode.LocalBuild => "Headless here",
        WebHostMode.Remote => "Headless elsewhere",
        _ => "API only"
    };

    /// <summary>
    /// Keeps the front and the back of a long path and replaces the middle with an ellipsis.
    /// </summary>
    public static string? Shorten(string? value, int maxLength = 56)
    {
        // Null, empty and short values come back unchanged, and so does everything when maxLength
        // is under 5, so a caller may get a string longer than maxLength.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength || maxLength < 5) return value;
        // The ellipsis takes one character. With maxLength 56: keep is 55, head 27 and tail 28,
        // giving 27 + 1 + 28 = 56 characters.
        var keep = maxLength - 1;
        var head = keep / 2;
        var tail = keep - head;
        return value[..head] + '\u2026' + value[^tail..];
    }
}
