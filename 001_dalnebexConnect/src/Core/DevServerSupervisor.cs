namespace dalnebex.Connect.Core;

using System.Collections.Concurrent;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Owns the Vite dev server's lifecycle for the dev host: spawn, readiness, restart on crash,
/// adopt an existing server bound to our workspace, stop cleanly. Vite is never an application
/// dependency; without Node the host still serves the shipped build.
/// <para>
/// The policy and the state machine are adapter-free — every effect (spawn, probe, delay, platform)
/// travels in <see cref="DevServerHooks"/> so the supervisor is testable end to end with no real
/// process, no port and no npm.
/// </para>
/// </summary>
public sealed class DevServerSupervisor : IHostedService, IDisposable
{
  private readonly DevServerOptions _options;
  private readonly DevServerHooks _hooks;
  private readonly DependencyAcknowledgementStore _acknowledgements;
  private readonly ILogger<DevServerSupervisor> _logger;
  private readonly object _gate = new();
  private readonly SemaphoreSlim _commandGate = new(1, 1);

  private CancellationTokenSource _lifetime;
  private Task _loop;
  private IDevServerHandle _handle;
  private DevServerState _state;
  private DevServerOwnership _ownership;
  private string _message;
  private int _consecutiveFailures;
  private bool _stoppedByOperator;
  private DateTime _readySinceUtc;

  // The dependency fingerprint is recomputed on each status request so the sidebar never
  // shows a stale "changed" banner; filesystem walk results are cached this briefly.
  private static readonly TimeSpan DependencyCacheWindow = TimeSpan.FromSeconds(3);
  private readonly object _dependencyGate = new();
  private DependencyCondition _dependencyCache;
  private DateTime _dependencyCacheAtUtc;

  public DevServerSupervisor (DevServerOptions options, ILogger<DevServerSupervisor> logger,
      DevServerHooks hooks = null, DependencyAcknowledgementStore acknowledgements = null)
  {
    _options = options;
    _logger = logger;
    _hooks = hooks ?? new DevServerHooks ();
    _acknowledgements = acknowledgements;
  }

  /// <summary>Server name the workspace's Vite dev server reports on its identity endpoint.</summary>
  public const string ViteIdentity = "dalnebex-web-vite";

  /// <summary>Environment variable that hands Vite the console's port as its HMR client port.</summary>
  public const string HmrClientPortVariable = "RV_HMR_CLIENT_PORT";

  /// <summary>
  /// Outcome of probing the dev port at acquire time. <see cref="Conflict"/> leaves the port to its
  /// occupant; the host continues without a dev server.
  /// </summary>
  private enum AdoptionOutcome { PortFree, Adopted, Conflict }

  /// <summary>The sidebar/API view: the observable state plus everything a user needs to act.</summary>
  public DevServerStatus Status
  {
    get
    {
      var dependencies = ReadDependenciesForStatus ();
      lock (_gate)
      {
        var externalOwner = _ownership is DevServerOwnership.External;
        var starting = _state is DevServerState.Starting or DevServerState.Ready or DevServerState.Restarting;
        return new DevServerStatus(
            _state,
            _ownership,
            _options.Port,
            _message,
            CanStop: !externalOwner && starting,
            CanRestart: !externalOwner,
            CanStart: !externalOwner && !starting,
            Dependencies: dependencies,
            DependenciesAcknowledged: dependencies.NeedsAcknowledgement
                && _acknowledgements is not null
                && _acknowledgements.IsAcknowledged (dependencies.Fingerprint));
      }
    }
  }

  /// <summary>Computes the dependency signal for the status view, cached briefly to bound filesystem walks.</summary>
  private DependencyCondition ReadDependenciesForStatus ()
  {
    lock (_dependencyGate)
    {
      var now = DateTime.UtcNow;
      var cached = _dependencyCache;
      if (cached is not null && now - _dependencyCacheAtUtc < DependencyCacheWindow)
        return cached;
      var fresh = ReadDependencies ();
      _dependencyCache = fresh;
      _dependencyCacheAtUtc = now;
      return fresh;
    }
  }

  private DependencyCondition ReadDependencies ()
  {
    try
    {
      return _hooks.ReadDependencies (_options.WebRoot);
    }
    catch (Exception ex)
    {
      _logger.LogDebug (ex, "Dependency fingerprint unavailable for {WebRoot}", _options.WebRoot);
      return new DependencyCondition (DependencyConditionState.Ok, null, null);
    }
  }

  /// <summary>Lifecycle start: autostart Vite unless disabled. A failure just leaves the shipped build serving.</summary>
  public Task StartAsync (CancellationToken cancellationToken)
  {
    if (_options.AcceptDependencies)
    {
      var condition = ReadDependencies ();
      if (condition is not null && condition.NeedsAcknowledgement && condition.Fingerprint is { } acknowledged)
      {
        _acknowledgements?.Write (acknowledged);
        Log (LogLevel.Warning, "Accepted changed dependency fingerprint {Fingerprint} for this host run", acknowledged);
      }
    }
    if (!_options.Autostart)
    {
      SetState (DevServerState.Stopped, "Console is running; start the dev server when you need it");
      return Task.CompletedTask;
    }
    BeginSupervision ();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Operator-initiated start (console or <c>mcp console dev-server start</c>). Idempotent while a
  /// supervision loop is already running; refused for an adopted external owner.
  /// </summary>
  public async Task StartOnRequestAsync (string confirmedFingerprint = null)
  {
    AcknowledgeIfRequested (confirmedFingerprint);
    await _commandGate.WaitAsync ();
    try
    {
      lock (_gate)
      {
        if (_ownership is DevServerOwnership.External)
          throw new InvalidOperationException ("The dev server is owned by an existing server; close it outside this console");
        if (_loop is { IsCompleted: false })
          return;
        _stoppedByOperator = false;
        _consecutiveFailures = 0;
      }
      BeginSupervision ();
    }
    finally
    {
      _commandGate.Release ();
    }
  }

  /// <summary>
  /// Records the operator's consent before a start proceeds. The fingerprint must match
  /// the live computation; a stale confirmation is refused as a mismatch.
  /// </summary>
  private void AcknowledgeIfRequested (string confirmedFingerprint)
  {
    var condition = ReadDependencies ();
    if (!condition.NeedsAcknowledgement || string.IsNullOrEmpty (confirmedFingerprint))
      return;
    if (!string.Equals (confirmedFingerprint, condition.Fingerprint, StringComparison.Ordinal))
      throw new DependencyMismatchException (
          condition,
          $"Dependency fingerprint {confirmedFingerprint} no longer matches the manifests; review and confirm again.");
    _acknowledgements?.Write (condition.Fingerprint);
    Log (LogLevel.Information, "Operator accepted changed dependency fingerprint {Fingerprint}", condition.Fingerprint);
  }

  /// <summary>Stops the server group, then starts a fresh supervision loop.</summary>
  public async Task RestartOnRequestAsync ()
  {
    await _commandGate.WaitAsync ();
    try
    {
      lock (_gate)
      {
        if (_ownership is DevServerOwnership.External)
          throw new InvalidOperationException ("The dev server is owned by an existing server; close it outside this console");
      }
      await StopCoreAsync (byOperator: true, CancellationToken.None);
      lock (_gate)
      {
        _stoppedByOperator = false;
        _consecutiveFailures = 0;
      }
      BeginSupervision ();
    }
    finally
    {
      _commandGate.Release ();
    }
  }

  private void BeginSupervision ()
  {
    SetState (DevServerState.Starting, $"Starting the dev server on port {_options.Port}");
    _lifetime?.Dispose ();
    _lifetime = new CancellationTokenSource ();
    _loop = Task.Run (() => RunAsync (_lifetime.Token));
  }

  /// <summary>Host shutdown: cancels supervision and stops the dev server this host started.</summary>
  public Task StopAsync (CancellationToken cancellationToken) => StopCoreAsync (byOperator: false, cancellationToken);

  /// <summary>Operator-initiated stop; refused for an adopted external owner.</summary>
  public async Task StopOnRequestAsync ()
  {
    await _commandGate.WaitAsync ();
    try
    {
      lock (_gate)
      {
        if (_ownership is DevServerOwnership.External)
          throw new InvalidOperationException ("The dev server is owned by an existing server; close it outside this console");
      }
      await StopCoreAsync (byOperator: true, CancellationToken.None);
    }
    finally
    {
      _commandGate.Release ();
    }
  }

  private async Task StopCoreAsync (bool byOperator, CancellationToken cancellationToken)
  {
    if (byOperator)
      lock (_gate)
        _stoppedByOperator = true;
    _lifetime?.Cancel ();
    if (_loop is { } loop)
    {
      try { await loop.WaitAsync (TimeSpan.FromSeconds (10), cancellationToken); }
      catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { /* killed below */ }
    }
    KillOwnedProcess ();
    SetState (DevServerState.Stopped, byOperator ? "Dev server stopped" : null);
  }

  public void Dispose ()
  {
    _lifetime?.Dispose ();
    _handle?.Dispose ();
    _commandGate.Dispose ();
  }

  // --- supervision --------------------------------------------------------

  private async Task RunAsync (CancellationToken cancellationToken)
  {
    while (!cancellationToken.IsCancellationRequested)
    {
      try
      {
        // Whatever holds the port at each (re)start is probed first: our workspace server is
        // adopted, a foreign occupant is a conflict, and only a free port proceeds to spawn.
        var acquired = await TryAdoptAsync (cancellationToken);
        if (acquired is AdoptionOutcome.Adopted)
          await WatchAdoptedAsync (cancellationToken);
        if (acquired is AdoptionOutcome.Adopted or AdoptionOutcome.Conflict)
          break;

        var ready = await LaunchAndAwaitReadinessAsync (cancellationToken);
        if (!ready)
          break;

        await WatchAsync (cancellationToken);          // until the server exits

        if (cancellationToken.IsCancellationRequested || _stoppedByOperator)
          break;
        if (!await ShouldRestartAsync (cancellationToken))
          break;
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch (Exception ex)
      {
        Fail ($"The dev server supervisor stopped unexpectedly: {ex.Message}");
        break;
      }
    }
  }

  /// <summary>Verified adoption at every (re)acquire: our server is kept, a foreign occupant is recorded, a free port proceeds to spawn.</summary>
  private async Task<AdoptionOutcome> TryAdoptAsync (CancellationToken cancellationToken)
  {
    var identity = await _hooks.ProbeIdentity (_options.Port, cancellationToken);
    if (identity is null)
    {
      var status = await _hooks.ProbeStatus (_options.Port, cancellationToken);
      if (status is null)
        return AdoptionOutcome.PortFree;
      Fail ($"Port {_options.Port} is occupied by another live server (HTTP {status}) that is not a dalnebex development server. "
          + "Stop it, or start the host with -DevServerPort to choose another port.");
      return AdoptionOutcome.Conflict;
    }

    if (!IsOurWorkspace (identity))
    {
      Fail ($"An existing development server on port {_options.Port} serves workspace '{identity.Root}', not '{_options.WebRoot}' (or is unverifiable). "
          + "Close it, or start the host with -DevServerPort to choose another port.");
      return AdoptionOutcome.Conflict;
    }

    lock (_gate)
      _ownership = DevServerOwnership.External;
    SetState (DevServerState.Ready,
        $"Using the existing development server for this workspace on port {_options.Port}");
    Log (LogLevel.Information, "Adopted existing dalnebex-web dev server at http://localhost:{Port}", _options.Port);
    Log (LogLevel.Information, "Stopping or restarting this server will not affect the adopted external server");
    return AdoptionOutcome.Adopted;
  }

  /// <summary>Polls an adopted server until it no longer answers as our workspace, then returns the slot to this host.</summary>
  private async Task WatchAdoptedAsync (CancellationToken cancellationToken)
  {
    while (true)
    {
      await _hooks.Delay (_options.PollInterval, cancellationToken);
      var identity = await _hooks.ProbeIdentity (_options.Port, cancellationToken);
      if (identity is null || !IsOurWorkspace (identity))
        break;
    }
    SetState (DevServerState.Stopped, "The existing development server closed; start the dev server when you need it");
  }

  /// <summary>Accepts only a server launched from exactly this workspace; unvalidated identities are refused for adoption.</summary>
  internal bool IsOurWorkspace (DevServerIdentity identity)
  {
    if (!string.Equals (identity.Server, ViteIdentity, StringComparison.OrdinalIgnoreCase))
      return false;
    if (string.IsNullOrWhiteSpace (identity.Root))
      return false;
    return string.Equals (NormalizeWorkspacePath (identity.Root), NormalizeWorkspacePath (_options.WebRoot), StringComparison.Ordinal);
  }

  /// <summary>
  /// Checked at launch start (host start, operator start, restart), never per status request.
  /// Missing manifests refuse; a changed fingerprint refuses until this host run acknowledges
  /// that exact fingerprint. An adopted external server was probed first and is never checked here.
  /// </summary>
  private bool PassesDependencyGate ()
  {
    var condition = ReadDependencies ();
    if (condition.State == DependencyConditionState.Missing)
    {
      Fail ("Vite cannot start: node_modules were removed. Run 'npm install' in dalnebex-web, then start the dev server again");
      return false;
    }
    if (condition.NeedsAcknowledgement && (_acknowledgements?.IsAcknowledged (condition.Fingerprint) != true))
    {
      Fail ($"Dependency manifests changed to {condition.Fingerprint} since node_modules snapshots were written. "
          + $"Confirm once in the console, or restart the host with -DevServerAcceptDependencies {condition.Fingerprint}");
      return false;
    }
    return true;
  }

  /// <summary>Checks the dependency gate, resolves npm, spawns Vite and waits until it is ready.</summary>
  private async Task<bool> LaunchAndAwaitReadinessAsync (CancellationToken cancellationToken)
  {
    if (!PassesDependencyGate ())
      return false;

    var npm = _hooks.ResolveNpm ();
    if (npm is null)
    {
      Fail ("Node.js (npm) was not found on the PATH. Install Node.js to run the dev server; the shipped host build still serves the app");
      return false;
    }

    var setsid = _hooks.IsWindows ? null : _hooks.ResolveSetsid ();
    var launch = BuildLaunch (_options, npm, _hooks.IsWindows, setsid) with { Output = CaptureOutput };

    SetState (DevServerState.Starting, $"Starting the dev server on port {_options.Port}");
    Log (LogLevel.Information, "Starting the dev server: {FileName} {Arguments} (cwd {WorkingDirectory})",
        launch.FileName, launch.RawArguments ?? string.Join (' ', launch.Arguments), launch.WorkingDirectory);

    IDevServerHandle handle;
    try
    {
      handle = _hooks.Launch (launch);
    }
    catch (Exception ex)
    {
      Fail ($"The dev server could not be started ('{launch.FileName}'): {ex.Message}");
      return false;
    }

    lock (_gate)
    {
      _handle = handle;
      _ownership = DevServerOwnership.Own;
    }

    return await AwaitReadinessAsync (handle, cancellationToken);
  }

  /// <summary>Polls until the dev port answers with a success status, the process exits, or the bounded timeout elapses.</summary>
  private async Task<bool> AwaitReadinessAsync (IDevServerHandle handle, CancellationToken cancellationToken)
  {
    var deadline = DateTime.UtcNow + _options.ReadinessTimeout;
    while (DateTime.UtcNow < deadline)
    {
      cancellationToken.ThrowIfCancellationRequested ();

      if (handle.HasExited)
      {
        Fail ($"The dev server exited during startup (exit code {handle.ExitCode}) before answering on port {_options.Port}. "
            + "Check the startup output above; the shipped host build still serves the app");
        return false;
      }

      var status = await _hooks.ProbeStatus (_options.Port, cancellationToken);
      if (status is >= 200 and < 300)
      {
        _readySinceUtc = DateTime.UtcNow;
        SetState (DevServerState.Ready, $"Dev server running at http://localhost:{_options.Port}");
        Log (LogLevel.Information, "Dev server ready at http://localhost:{Port}", _options.Port);
        return true;
      }

      await _hooks.Delay (_options.PollInterval, cancellationToken);
    }

    Fail ($"The dev server on port {_options.Port} did not become ready within {_options.ReadinessTimeout.TotalSeconds:0.#}s. " +
        "The shipped host build still serves the app");
    return false;
  }

  /// <summary>Blocks until the current server process exits or the supervision loop is cancelled.</summary>
  private async Task WatchAsync (CancellationToken cancellationToken)
  {
    var handle = _handle;
    if (handle is null)
      return;
    await handle.WaitForExitAsync (cancellationToken);
  }

  /// <summary>Decides whether to restart after the server exits: a clean exit restarts at once; a crash counts against the consecutive-failure budget and restarts after a growing backoff.</summary>
  private async Task<bool> ShouldRestartAsync (CancellationToken cancellationToken)
  {
    var exitCode = _handle?.ExitCode ?? -1;
    DisposeHandle ();

    // A server that ran continuously past the stability window settles the failure streak
    // before this crash is evaluated, so occasional crashes never exhaust the budget.
    if (_readySinceUtc != default && DateTime.UtcNow - _readySinceUtc >= _options.StableUptime)
      _consecutiveFailures = 0;
    _readySinceUtc = default;

    var cleanExit = exitCode == 0;
    if (cleanExit)
    {
      Log (LogLevel.Information, "The dev server exited normally (code 0)");
    }
    else
    {
      _consecutiveFailures++;
      if (_consecutiveFailures > _options.MaxConsecutiveRestarts)
      {
        Fail ($"The dev server crashed {_consecutiveFailures} times (last exit code {exitCode}); restarts are disabled. "
            + "Use the console or 'mcp console dev-server start' to try again. The shipped host build still serves the app");
        return false;
      }
      Log (LogLevel.Warning, "The dev server crashed with exit code {ExitCode} (consecutive restart {Attempt}/{Max})",
          exitCode, _consecutiveFailures, _options.MaxConsecutiveRestarts);
    }

    SetState (DevServerState.Restarting, cleanExit
        ? "The dev server stopped for an automatic restart"
        : "The dev server crashed and will be restarted");
    if (!cleanExit)
      await _hooks.Delay (_options.RestartBackoff * _consecutiveFailures, cancellationToken);
    return true;
  }

  // --- helpers ------------------------------------------------------------

  /// <summary>Pure launch description for the dev server process.</summary>
  public static DevServerLaunch BuildLaunch (DevServerOptions options, string npm, bool isWindows, string setsid)
  {
    var viteArguments = new[] { "run", "dev", "--", "--port", options.Port.ToString (), "--strictPort", "--clearScreen", "false", "--host" };
    var environment = new Dictionary<string, string> { [HmrClientPortVariable] = options.ConnectPort.ToString () };

    if (isWindows)
    {
      // Windows resolves npm through its .cmd shim, so npm runs under cmd.exe with the
      // whole command line quoted.
      var command = "\"" + npm + "\" " + string.Join (' ', viteArguments);
      return new DevServerLaunch (
          FileName: "cmd.exe",
          Arguments: [],
          WorkingDirectory: options.WebRoot,
          Environment: environment,
          Output: null,
          RawArguments: "/d /c \"" + command + "\"");
    }

    if (setsid is not null)
    {
      // setsid gives the dev server its own process group on POSIX.
      var pgArguments = new List<string> { npm };
      pgArguments.AddRange (viteArguments);
      return new DevServerLaunch (
          FileName: setsid,
          Arguments: pgArguments,
          WorkingDirectory: options.WebRoot,
          Environment: environment,
          Output: null,
          RawArguments: null);
    }

    return new DevServerLaunch (
        FileName: npm,
        Arguments: viteArguments,
        WorkingDirectory: options.WebRoot,
        Environment: environment,
        Output: null,
        RawArguments: null);
  }

  public static string NormalizeWorkspacePath (string path) => WorkspaceId.Normalize (path);

  private void SetState (DevServerState state, string message)
  {
    lock (_gate)
    {
      _state = state;
      _message = message;
      if (state is DevServerState.Stopped)
        _ownership = DevServerOwnership.Own;
    }
  }

  private void Fail (string message)
  {
    SetState (DevServerState.Failed, message);
    Log (LogLevel.Error, "Dev server unavailable: {Reason}", message);
  }

  /// <summary>Kills the process tree this host started; an adopted external server is never touched.</summary>
  private void KillOwnedProcess ()
  {
    IDevServerHandle handle;
    lock (_gate)
    {
      if (_ownership is DevServerOwnership.External)
        return;                        // never kill a server this host did not start
      handle = _handle;
      _handle = null;                  // detach before the potentially blocked stop
    }
    if (handle is null)
      return;
    try
    {
      if (!handle.HasExited)
        handle.KillTree ();
    }
    catch (Exception ex)
    {
      _logger.LogWarning (ex, "The dev server process group could not be stopped within the handoff timeout");
    }
    handle.Dispose ();
  }

  private void DisposeHandle ()
  {
    lock (_gate)
    {
      _handle?.Dispose ();
      _handle = null;
    }
  }

  private void Log (LogLevel level, string message, params object[] arguments) => _logger.Log (level, message, arguments);

  /// <summary>Retains Vite child output in host logs so launch failures remain diagnosable.</summary>
  internal void CaptureOutput (string level, string line)
  {
    if (string.Equals (level, "error", StringComparison.Ordinal))
      _logger.LogError ("Dev server: {Line}", line);
    else
      _logger.LogInformation ("Dev server: {Line}", line);
  }
}

/// <summary>
/// Thrown when an operator's confirmed dependency fingerprint no longer matches the live one, so a
/// confirmation cannot be replayed after the manifests change in between.
/// </summary>
public sealed class DependencyMismatchException (DependencyCondition condition, string message) : InvalidOperationException (message)
{
  /// <summary>The condition that caused the refusal.</summary>
  public DependencyCondition Condition { get; } = condition;
}

/// <summary>
/// Injectable effects of the supervisor: process spawning, executable resolution, port/HTTP probing,
/// dependency fingerprinting, delays (production: <see cref="Task.Delay(TimeSpan, CancellationToken)"/>)
/// and platform.
/// </summary>
public sealed class DevServerHooks
{
  /// <summary>Starts the dev server process (production: <see cref="DevServerProcessHandle.Start"/>).</summary>
  public Func<DevServerLaunch, IDevServerHandle> Launch { get; init; } = DevServerProcessHandle.Start;

  /// <summary>The identity reported by the server on the port, or null when nothing valid answers (production: <see cref="DevServerProbes.ProbeIdentityAsync"/>).</summary>
  public Func<int, CancellationToken, Task<DevServerIdentity>> ProbeIdentity { get; init; }
      = (port, token) => DevServerProbes.ProbeIdentityAsync (port, token);

  /// <summary>Raw readiness signal on the effective port: the HTTP status code, or null when nothing is listening.</summary>
  public Func<int, CancellationToken, Task<int?>> ProbeStatus { get; init; } = DevServerProbes.ProbeRootStatusAsync;

  /// <summary>Resolves npm/npm.cmd on PATH, or null when Node.js is unavailable (production: <see cref="WebHostProbes"/>).</summary>
  public Func<string> ResolveNpm { get; init; } = () => new WebHostProbes ().ResolveNpm ();

  /// <summary>Resolves setsid for the POSIX process-group wrapper (production: <see cref="DevServerProcessHandle.ResolveSetsid"/>).</summary>
  public Func<string> ResolveSetsid { get; init; } = DevServerProcessHandle.ResolveSetsid;

  /// <summary>Async delay effect (production: <see cref="Task.Delay(TimeSpan, CancellationToken)"/>).</summary>
  public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

  /// <summary>Whether hosted Vite runs through cmd.exe (production: the host OS).</summary>
  public bool IsWindows { get; init; } = OperatingSystem.IsWindows ();

  /// <summary>Computes the dependency fingerprint for launch and status (production: <see cref="DependencyFingerprint.Read"/>).</summary>
  public Func<string, DependencyCondition> ReadDependencies { get; init; } = DependencyFingerprint.Read;
}

/// <summary>Supervisor policy options.</summary>
public sealed class DevServerOptions
{
  /// <summary>The dalnebex-web workspace handed to Vite as its root.</summary>
  public required string WebRoot { get; init; }

  /// <summary>Vite's fixed dev port; conflicts keep Vite's own strictPort failure.</summary>
  public required int Port { get; init; }

  /// <summary>The console's production port; hosted Vite publishes this HMR client port.</summary>
  public required int ConnectPort { get; init; }

  /// <summary>Start automatically with the console (-DevServerAutostart, default true).</summary>
  public bool Autostart { get; init; } = true;

  /// <summary>Bounded readiness wait after a launch (default 120 s).</summary>
  public TimeSpan ReadinessTimeout { get; init; } = TimeSpan.FromSeconds (120);

  /// <summary>Readiness poll interval (default 250 ms).</summary>
  public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds (250);

  /// <summary>Backoff before an automatic restart, multiplied by the failure streak (default 2 s).</summary>
  public TimeSpan RestartBackoff { get; init; } = TimeSpan.FromSeconds (2);

  /// <summary>Consecutive fast-failed launches tolerated before restarts stop (default 3).</summary>
  public int MaxConsecutiveRestarts { get; init; } = 3;

  /// <summary>Continuous readiness that returns the crash budget to a full allowance
  /// (default 30 s). A server healthy past this window proved its launch, so an
  /// occasional crash is a new incident rather than the tail of a crash loop —
  /// without the reset, MaxConsecutiveRestarts caps the supervisor's lifetime
  /// instead of the loop it exists to detect.</summary>
  public TimeSpan StableUptime { get; init; } = TimeSpan.FromSeconds (30);

  /// <summary>
  /// Optional startup consent for changed dependency manifests (-DevServerAcceptDependencies). The
  /// host records it as an exact-fingerprint acknowledgement before the supervisor launches, so
  /// unattended starts pass the changed-fingerprint gate without pressing Start.
  /// </summary>
  public bool AcceptDependencies { get; init; }
}
