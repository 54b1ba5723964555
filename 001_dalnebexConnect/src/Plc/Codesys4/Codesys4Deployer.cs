using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Protocols.Modbus.Codesys4;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>
/// Loads the last good build of a project into the CODESYS 4 runtime: stops the service, keeps a copy of the
/// application directory, installs the artifact, starts the service and proves over Modbus that the new build id
/// runs (the counter advances). Any failure restores the copy and restarts the service.
/// </summary>
public sealed class Codesys4Deployer(
    Codesys4BuildState state,
    Codesys4Settings settings,
    IServiceController services,
    IC4ApplicationFiles files,
    IC4ModbusReader reader,
    TimeProvider? timeProvider = null)
{
    private const string ApplicationDir = "PlcLogic/Application";
    private const string BackupDir = ".dalnebex-backup";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    public async Task<C4LoadResult> LoadAsync(string path, string? sourceHash, CancellationToken ct)
    {
        var project = Codesys4BuildState.Canonical(path);
        var artifact = state.LastSuccessful(project, settings);
        if (artifact is null) return new C4LoadResult(false, Error: "No successful build of this project; build it first.");
        if (sourceHash is not null && !string.Equals(sourceHash, artifact.SourceHash, StringComparison.OrdinalIgnoreCase))
            return new C4LoadResult(false, Error: $"The last successful build was made from source {artifact.SourceHash}, not {sourceHash}.");
        string current;
        try { current = Codesys4SourceHash.Compute(project); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { return new C4LoadResult(false, Error: ex.Message); }
        if (!string.Equals(current, artifact.SourceHash, StringComparison.OrdinalIgnoreCase))
            return new C4LoadResult(false, Error: "The project changed since the last successful build; build it again.");
        var ipl = Path.Combine(artifact.Dir, Codesys4ArtifactContract.IplFileName);
        if (!File.Exists(ipl) || !string.Equals(Codesys4SourceHash.FileHash(ipl), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            return new C4LoadResult(false, Error: "The build artifact is missing or was modified; build again.");

        var binding = Bind();
        if (!binding.Ok) return new C4LoadResult(false, Error: binding.Error);
        if (!services.IsAdministrator) return new C4LoadResult(false, Error: "Loading needs administrator rights to stop and start the CODESYS service.");

        using var lease = await state.AcquireAsync(project, settings, ct);
        var version = await CheckVersionAsync(project, binding, ct);
        if (!version.Ok) return new C4LoadResult(false, Error: version.Error);

        var application = Path.Combine(binding.RuntimeDir, ApplicationDir);
        var backup = Path.Combine(binding.RuntimeDir, BackupDir, _time.GetUtcNow().ToString("yyyyMMdd-HHmmss-fff"));
        var existed = Directory.Exists(application);
        var stopped = false;
        try
        {
            await services.StopAsync(binding.ServiceName, ct);
            stopped = true;
            if (existed) files.Snapshot(application, backup);
            files.Install(artifact.Dir, application);
            await services.StartAsync(binding.ServiceName, ct);
            var proof = await ProveAsync(artifact, ct);
            return new C4LoadResult(true, proof.BuildId, null, false, existed ? backup : null);
        }
        catch (Exception ex) when (stopped || ex is not OperationCanceledException)
        {
            if (!stopped) return new C4LoadResult(false, Error: ex.Message);
            try
            {
                try { await services.StopAsync(binding.ServiceName, CancellationToken.None); } catch { /* may not run */ }
                files.Restore(backup, application, existed);
                await services.StartAsync(binding.ServiceName, CancellationToken.None);
            }
            catch (Exception rollback)
            {
                return new C4LoadResult(false, null, ex.Message + " Rollback failed: " + rollback.Message, false, existed ? backup : null);
            }
            return new C4LoadResult(false, null, ex.Message, true, existed ? backup : null);
        }
    }

    public async Task<C4Status> StatusAsync(string path, CancellationToken ct)
    {
        var project = Codesys4BuildState.Canonical(path);
        var last = state.LastBuild(project, settings) ?? new C4BuildResult(false, Array.Empty<C4Diagnostic>());
        var binding = Bind();
        var version = binding.Ok
            ? await CheckVersionAsync(project, binding, ct)
            : new C4VersionCheck(false, DeviceVersion(project), null, binding.Error);
        var artifact = state.LastSuccessful(project, settings);
        if (artifact is null) return new C4Status(last, null, null, version, binding);
        try
        {
            var proof = await reader.ReadAsync(artifact, ct);
            var error = proof.BuildId == artifact.BuildId ? null
                : $"The runtime runs build {proof.BuildId}, the last successful build is {artifact.BuildId}.";
            return new C4Status(last, proof.BuildId, proof.Counter, version, binding, error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new C4Status(last, null, null, version, binding, ex.Message);
        }
    }

    /// <summary>Waits for the new build id, then for the counter to advance (the application runs).</summary>
    private async Task<C4RunProof> ProveAsync(C4Artifact artifact, CancellationToken ct)
    {
        var deadline = _time.GetUtcNow() + settings.VerificationTimeout;
        C4RunProof? first = null;
        string? lastError = null;
        while (_time.GetUtcNow() < deadline)
        {
            try
            {
                var proof = await reader.ReadAsync(artifact, ct);
                if (proof.BuildId != artifact.BuildId) lastError = $"The runtime reports build {proof.BuildId}, expected {artifact.BuildId}.";
                else if (first is null) first = proof;
                else if (proof.Counter != first.Counter) return proof;
                else lastError = "The build id is loaded but its counter does not advance; the application does not run.";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex.Message;
            }
            await Task.Delay(PollInterval, _time, ct);
        }
        throw new TimeoutException("The loaded application was not verified within "
            + settings.VerificationTimeout.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s: "
            + (lastError ?? "no answer over Modbus."));
    }

    /// <summary>Runtime directory and service from the settings; without a directory, a single runtime under RuntimeRoot is suggested.</summary>
    private C4TargetBinding Bind()
    {
        var service = settings.ServiceName ?? "";
        if (string.IsNullOrWhiteSpace(settings.RuntimeDir))
        {
            string? suggestion = null;
            try
            {
                if (Directory.Exists(settings.RuntimeRoot))
                {
                    var candidates = Directory.GetDirectories(settings.RuntimeRoot)
                        .Where(d => Directory.Exists(Path.Combine(d, "PlcLogic"))).ToArray();
                    if (candidates.Length == 1) suggestion = candidates[0];
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return new C4TargetBinding(false, "", service, suggestion, "No CODESYS runtime directory is configured.");
        }
        var dir = Codesys4BuildState.Canonical(settings.RuntimeDir);
        if (!Directory.Exists(dir))
            return new C4TargetBinding(false, dir, service, null, "The CODESYS runtime directory does not exist: " + dir);
        if (string.IsNullOrWhiteSpace(service))
            return new C4TargetBinding(false, dir, service, null, "No CODESYS runtime service is configured.");
        return new C4TargetBinding(true, dir, service, null, null);
    }

    /// <summary>The project's device version must match the installed runtime (major.minor).</summary>
    private async Task<C4VersionCheck> CheckVersionAsync(string project, C4TargetBinding binding, CancellationToken ct)
    {
        var device = DeviceVersion(project);
        C4ServiceInfo info;
        try { info = await services.InspectAsync(binding.ServiceName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new C4VersionCheck(false, device, null, ex.Message);
        }
        var runtime = info.Version.ToString();
        if (device is null) return new C4VersionCheck(false, null, runtime, "The project names no device version.");
        if (!Version.TryParse(device, out var dv)) return new C4VersionCheck(false, device, runtime, $"Device version '{device}' is not a version.");
        return dv.Major == info.Version.Major && dv.Minor == info.Version.Minor
            ? new C4VersionCheck(true, device, runtime, null)
            : new C4VersionCheck(false, device, runtime, $"The project targets runtime {device}, the installed runtime is {runtime}.");
    }

    private static string? DeviceVersion(string project)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(project, Codesys4ProjectReader.DeviceFile)).TrimStart('\uFEFF'));
            return doc.RootElement.TryGetProperty("Device", out var device) && device.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
