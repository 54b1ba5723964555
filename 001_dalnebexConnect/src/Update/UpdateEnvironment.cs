namespace dalnebex.Connect.Update;

/// <summary>
/// Facts the coordinator and executor actually turn on.
/// </summary>
public sealed class UpdateEnvironment
{
    private const string PinFileName = "connect.lock.json";

    private static readonly TimeSpan WriteProbeTtl = TimeSpan.FromSeconds(30);

    private readonly Func<string, bool> directoryReplaceProbe;

    private bool? cachedProbeResult;

    private DateTimeOffset cachedProbeAt;

    private readonly object probeGate = new();

    /// <param name="directoryReplaceProbe">
    /// Probe "can this folder be replaced?"; defaults to
    /// <see cref="dalnebex.Connect.Core.PlatformPaths.CanReplaceFilesIn"/>.
    /// </param>
    public UpdateEnvironment(
        bool binaryEmbeddedProject,
        string? exePath,
        string dataRoot,
        string? projectRoot = null,
        bool? platformSupported = null,
        Func<string, bool>? directoryReplaceProbe = null)
    {
        BinaryEmbeddedProject = binaryEmbeddedProject;
        // Paths are made absolute once here, so every derived path below is absolute too.
        ExePath = string.IsNullOrWhiteSpace(exePath) ? null : Path.GetFullPath(exePath);
        ExeDirectory = ExePath == null ? null : Path.GetDirectoryName(ExePath);
        DataRoot = Path.GetFullPath(dataRoot);
        ProjectRoot = string.IsNullOrWhiteSpace(projectRoot) ? null : Path.GetFullPath(projectRoot);
        PinPath = ProjectRoot == null ? null : Path.Combine(ProjectRoot, PinFileName);
        // Without an explicit answer, only Windows counts as supported.
        PlatformSupported = platformSupported ?? OperatingSystem.IsWindows();
        this.directoryReplaceProbe = directoryReplaceProbe ?? dalnebex.Connect.Core.PlatformPaths.CanReplaceFilesIn;
    }

    public bool PlatformSupported { get; }

    /// <summary>
    /// True when the program runs with its embedded project.
    /// <see cref="IsExeDirectoryReplaceable"/> gates what actually happens.
    /// </summary>
    public bool BinaryEmbeddedProject { get; }

    /// <summary>Full path of the running executable; null when it is not known.</summary>
    public string? ExePath { get; }

    public string? ExeDirectory { get; }

    public string DataRoot { get; }

    public string? ProjectRoot { get; }

    public string UpdatesDirectory => Path.Combine(DataRoot, "updates");

    public string JobPath => Path.Combine(UpdatesDirectory, "job.json");

    /// <summary>Project pin file in the project root; null without a project.</summary>
    public string? PinPath { get; }

    public bool PinPresent => PinPath != null && File.Exists(PinPath);

    /// <summary>
    /// Whether the program can replace files in its own folder. The answer is cached briefly
    /// to keep preflight cheap; <see cref="InvalidateWriteProbe"/> forces a fresh probe.
    /// </summary>
    public bool IsExeDirectoryReplaceable()
    {
        // The lock keeps the cached result and its timestamp consistent across threads.
        lock (probeGate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A result probed at time t is reused until t + 30 s; after that the probe runs again.
            if (cachedProbeResult is { } cached && now - cachedProbeAt < WriteProbeTtl)
            {
                return cached;
            }

            // Precondition: an executable path is known; otherwise the probe receives null.
            bool result = directoryReplaceProbe(ExeDirectory!);
            cachedProbeResult = result;
            cachedProbeAt = now;
            return result;
        }
    }

    public void InvalidateWriteProbe()
    {
        lock (probeGate)
        {
            // Clearing the result is enough; the timestamp is ignored while the result is null.
            cachedProbeResult = null;
        }
    }
}
