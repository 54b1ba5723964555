/*
 * Collects core contracts: enums for address merging, limit sources, dependency checks, dev-server
 * ownership and state, first-run choice, message actions, project reference rejections, tray
 * health and web host mode. It also defines seams over processes, files, timers, diagnostics and
 * startup progress, so callers can substitute them.
 */
using System.Diagnostics;

namespace dalnebex.Connect.Core;

public enum AddressMerge { FillEmpty, Keep, Overwrite }

public static class AgentApproval
{
    public const string Version = "2026-11";
}

public enum CadLimitSource { Configuration, License }

public enum DependencyConditionState { Ok, Missing, Mismatch }

public enum DevServerOwnership { None, Own, External }

public enum DevServerState { Stopped, Starting, Ready, Failed, Restarting }

public enum FirstRunChoice { Community, Customer, Developer }

/// <summary>
/// Disposable handle to a dev-server process that callers can wait on, or kill together with its
/// process tree.
/// </summary>
public interface IDevServerHandle : IDisposable
{
    bool HasExited { get; }
    int ExitCode { get; }
    Task WaitForExitAsync(CancellationToken cancellationToken);
    void KillTree();
}

internal interface IDiagnosticsLogState
{
    string DiagnosticsMessage { get; }
    string DiagnosticsStack { get; }
}

public partial interface IEmbeddedProjectResources
{
    Stream ProjectConfig();
    Stream RagZip();
}

internal interface INewsSeenFileAccess
{
    bool Exists(string path);
    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken);
    void CreateDirectory(string path);
    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken);
    void Move(string sourcePath, string destinationPath, bool overwrite);
}

public interface IStartupProgressSink
{
    IDisposable Begin(string message, bool showVisualProgress);
}

public interface IViewerBrowserFileSystem
{
    bool Exists(string path);
    string RealPath(string path);
    /// <summary>
    /// ReadHead is limited to maxBytes of the file and returns them as text.
    /// </summary>
    string ReadHead(string path, int maxBytes);
}

public interface IViewerProcessLauncher
{
    IViewerProcess Start(ProcessStartInfo startInfo);
    IViewerProcess Open(int pid);
}

internal interface IWindowsTimerApi
{
    uint BeginPeriod();
    void EndPeriod();
    bool SetIgnoreTimerResolution(bool ignore);
    void ResetPowerThrottling();
}

/// <summary>
/// Unknown sits in the middle of the list, so its value is 3, not 0. A default MessageAction is
/// therefore WriteSeatTakeover.
/// </summary>
public enum MessageAction
{
    WriteSeatTakeover,
    LeaseActivate,
    LeaseRelease,
    Unknown,
    Data,
    Subscribe,
    ImportRequest,
    ConfigGet,
    ConfigSet,
    DiscoverRequest,
    DiscoverBind,
    InitValues,
    Init,
    ResyncBegin,
    ResyncEnd,
    Clock
}

/// <summary>
/// None means the reference was accepted; each other value names the reason it was rejected.
/// </summary>
public enum ProjectReferenceRejection { None, Empty, NotRelative, Escapes, Malformed }

public enum TrayHealth { Ok, Attention, Broken }

public enum WebHostMode { Dev, Embedded, Remote, ApiOnly, LocalBuild }
