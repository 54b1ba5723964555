/*
 * Keeps in-memory build results and locks for Codesys4 projects. Results are keyed by the
 * canonical project path, a runtime target and the service name. Record stores every result and
 * keeps the artifact of successful ones in a separate map, so LastSuccessful still answers after a
 * later failed build. AcquireAsync takes three semaphores in a fixed order: project, then target,
 * then service. The lease releases them in reverse, and the fixed order keeps two callers from
 * each holding a lock the other waits for.
 */
using System.Collections.Concurrent;

using dalnebex.Connect.Config;

namespace dalnebex.Connect.Plc.Codesys4;

public sealed class Codesys4BuildState
{
    /// <summary>
    /// On Windows, paths compare case-insensitively. On other systems the comparison is exact.
    /// </summary>
    private static readonly StringComparer Paths = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> projects = new(Paths);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> targets = new(Paths);
    /// <summary>
    /// Service names compare case-insensitively on every OS.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> services = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, C4BuildResult> builds = new(Paths);
    private readonly ConcurrentDictionary<string, C4Artifact> successful = new(Paths);

    /// <summary>
    /// For example, "C:\proj\" and "C:\proj" produce the same key.
    /// </summary>
    public static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// A blank RuntimeDir falls back to a service-prefixed name, so builds without a runtime
    /// directory lock per service.
    /// </summary>
    private static string Target(Codesys4Settings settings) => string.IsNullOrWhiteSpace(settings.RuntimeDir) ? "Codesys4.Service:" + settings.ServiceName : Canonical(settings.RuntimeDir);
    /// <summary>
    /// NUL separators keep the three parts from running together into the same key.
    /// </summary>
    private static string Key(string path, Codesys4Settings settings) => Canonical(path) + "\0" + Target(settings) + "\0" + settings.ServiceName;
    public C4BuildResult? LastBuild(string path, Codesys4Settings settings) => builds.GetValueOrDefault(Key(path, settings));
    public C4Artifact? LastSuccessful(string path, Codesys4Settings settings) => successful.GetValueOrDefault(Key(path, settings));
    public C4BuildResult Record(string path, Codesys4Settings settings, C4BuildResult result)
    {
        builds[Key(path, settings)] = result;
        if (result.Ok && result.Artifact != null) successful[Key(path, settings)] = result.Artifact;
        return result;
    }
    public async Task<IDisposable> AcquireAsync(string path, Codesys4Settings settings, CancellationToken ct)
    {
        // Semaphores are created on first use and stay in the dictionaries for the object's
        // lifetime.
        var project = projects.GetOrAdd(Canonical(path), static _ => new SemaphoreSlim(1));
        var target = targets.GetOrAdd(Target(settings), static _ => new SemaphoreSlim(1));
        var service = services.GetOrAdd(settings.ServiceName ?? string.Empty, static _ => new SemaphoreSlim(1));
        await project.WaitAsync(ct);
        // If waiting is cancelled or fails, the locks already taken are released before
        // rethrowing, so none are left held.
        try { await target.WaitAsync(ct); }
        catch { project.Release(); throw; }
        try { await service.WaitAsync(ct); }
        catch { target.Release(); project.Release(); throw; }
        return new Lease(project, target, service);
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? project;
        private SemaphoreSlim? target;
        private SemaphoreSlim? service;
        public Lease(SemaphoreSlim project, SemaphoreSlim target, SemaphoreSlim service) { this.project = project; this.target = target; this.service = service; }
        public void Dispose()
        {
            service?.Release();
            target?.Release();
            project?.Release();
        }
    }
}
