/*
 * Tracks, as a status message, whether the Windows-only Claude CLI backend can be used on this
 * host. The constructor sets a provisional status from the platform check and executable
 * resolution. ProbeAsync runs the ClaudeCliAvailability transport probe behind a one-slot
 * semaphore, maps its outcome to a message, and caches it, so later calls return the cached
 * status. Non-Windows hosts get the unsupported status without probing, and a probe cancelled by
 * the caller is not cached, so it can run again.
 */
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed class ClaudeCliBackendAvailability
{
    private readonly string? _configuredPath;
    private readonly Func<bool> _isWindows;
    /// <summary>
    /// Lets only one probe run at a time; _probed is checked again after entering.
    /// </summary>
    private readonly SemaphoreSlim _probeGate = new(1, 1);
    private bool _probed;
    /// <summary>
    /// Volatile so readers of Status see the latest written message.
    /// </summary>
    private volatile string _status;

    public ClaudeCliBackendAvailability() : this(configuredPath: null, isWindows: OperatingSystem.IsWindows)
    {
    }

    internal ClaudeCliBackendAvailability(string? configuredPath, Func<bool> isWindows)
    {
        _configuredPath = configuredPath;
        _isWindows = isWindows;
        // On non-Windows hosts no executable is resolved, and ExecutablePath stays null.
        if (!isWindows())
        {
            _status = Messages.HostOnlyUnsupported;
            return;
        }

        ExecutablePath = ClaudeCliAvailability.ResolveExecutable(configuredPath);
        // A resolved executable still reports the doctor-failed message until a probe reports
        // ready.
        _status = ExecutablePath is null ? Messages.NoAllowedWindows11ExecutableFound : Messages.DoctorFailed;
    }

    public string Status => _status;
    public string? ExecutablePath { get; private set; }

    public async Task<string> ProbeAsync(
        AgentBackendDefinition definition,
        string? apiKey,
        CancellationToken ct = default)
    {
        if (!_isWindows()) return Set(Messages.HostOnlyUnsupported);
        // Fast path that skips the semaphore once a probe result is cached.
        if (_probed) return _status;
        await _probeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_probed) return _status;
            try
            {
                var probe = await ClaudeCliAvailability.ProbeTransportAsync(
                    _configuredPath,
                    apiKey,
                    string.Empty,
                    model: definition.Model,
                    windowsOnly: true,
                    ct: ct).ConfigureAwait(false);
                ExecutablePath = probe.ExecutablePath;
                // Set before the mapping, so any probe outcome, failing statuses included, is
                // final for this instance.
                _probed = true;
                // Statuses outside the three named cases map to the doctor-failed message.
                return Set(probe.Status switch
                {
                    ClaudeCliTransportProbeStatus.Ready => Messages.Ready,
                    ClaudeCliTransportProbeStatus.MissingBinary => Messages.NoAllowedWindows11ExecutableFound,
                    ClaudeCliTransportProbeStatus.UnsupportedPlatform => Messages.HostOnlyUnsupported,
                    _ => Messages.DoctorFailed
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation leaves _probed false, so a later call probes again.
                throw;
            }
            catch
            {
                // Any other exception is cached as a failed probe.
                _probed = true;
                return Set(Messages.DoctorFailed);
            }
        }
        finally
        {
            _probeGate.Release();
        }
    }

    private string Set(string status)
    {
        _status = status;
        return status;
    }
}
