namespace dalnebex.Connect.Protocols.SolidCraft;

using dalnebex.Connect.Workers;

/// <summary>
/// A tracked SolidCraft Integration Host start awaiting its port. The deadline
/// pauses while an orderly carrier close owns a live prompt, so the user's choice
/// gets the same uninterrupted time as a close that completes in milliseconds.
/// </summary>
internal sealed class SolidCraftPendingLaunch(int port, string? openFile, DateTimeOffset startedAt, TimeSpan deadline)
{
  /// <summary>
  /// Guards _pausedAt and _deadline together, so IsExpired never sees a half-applied resume.
  /// </summary>
  private readonly object _gate = new();
  /// <summary>
  /// Volatile so that End on one thread is seen by Ended readers without taking the lock.
  /// </summary>
  private volatile bool _ended;
  private DateTimeOffset? _pausedAt;

  /// <summary>The port the started Integration Host is expected to listen on.</summary>
  public int Port { get; } = port;

  /// <summary>
  /// The document the launch was asked to open, or <c>null</c> when none was given.
  /// </summary>
  public string? OpenFile { get; } = openFile;

  /// <summary>The absolute instant the launch began; compared against every pause and prompt boundary.</summary>
  public DateTimeOffset StartedAt { get; } = startedAt;

  private DateTimeOffset _deadline = startedAt + deadline;

  /// <summary>The absolute expiry instant; pauses slide it, never rewrite <see cref="StartedAt"/>.</summary>
  public DateTimeOffset Deadline { get { lock (_gate) { return _deadline; } } }

  /// <summary>True once the launch has been explicitly cancelled or has succeeded; the tracker is done with it.</summary>
  public bool Ended => _ended;

  /// <summary>Marks the launch finished (cancelled or successful) so a late probe result is ignored.</summary>
  public void End() => _ended = true;

  /// <summary>
  /// Starts the page-blocking pause. A second close request while one is already
  /// showing (two nav calls racing
  /// through the browser) must not move the clock: the first one's instant
  /// decides the age at which the observer expires the launch.
  /// </summary>
  public void Pause(DateTimeOffset now) { lock (_gate) _pausedAt ??= now; }

  /// <summary>
  /// Ends the pause and slides the deadline by how long it lasted, so the wait
  /// that predates the close resumes with exactly the time it still had. Without
  /// the slide, observing that the document closed would read as the expiry
  /// budget having run out and cancel the launch a moment after it started.
  /// </summary>
  public void Resume(DateTimeOffset now)
  {
    lock (_gate)
    {
      // A Resume with no Pause before it, or a second Resume, does nothing, so one pause is never
      // counted twice.
      if (_pausedAt is not { } since)
        return;
      // The deadline only ever slides later. A resume instant at or before the pause adds nothing.
      // Example: paused at 10s and resumed at 14s, a deadline of 30s becomes 34s.
      if (now > since)
        _deadline += now - since;
      // Clearing this lets a later Pause start a new interval.
      _pausedAt = null;
    }
  }

  /// <summary>
  /// True when the deadline has been reached. While paused, the clock stands at
  /// the pause instant, so the observer does not expire a launch whose owner is
  /// still sitting in the prompt.
  /// </summary>
  public bool IsExpired(DateTimeOffset now) { lock (_gate) return (_pausedAt ?? now) >= _deadline; }
}

/// <summary>
/// The collaborators the SolidCraft `launch` path needs. Grouping them keeps the
/// handler constructor manageable as the launch logic grows.
/// </summary>
internal sealed record SolidCraftLaunchSupport(
  SolidCraftAppLauncher Launcher,
  Func<int, DateTimeOffset, SolidCraftPendingLaunch> GetLaunch,
  Func<int, string?, DateTimeOffset, SolidCraftPendingLaunch> TryBeginLaunch,
  Action<SolidCraftPendingLaunch> EndLaunch,
  TimeProvider Time,
  Func<int, CancellationToken, Task<bool>> ProbePort,
  string ConfiguredExe);
