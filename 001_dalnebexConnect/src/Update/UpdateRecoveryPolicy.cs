namespace dalnebex.Connect.Update;

/// <summary>
/// Outcome of examining an update phase record at startup.
/// </summary>
public sealed record UpdateRecoveryOutcome
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateRecoveryOutcome"/> class.
    /// </summary>
    public UpdateRecoveryOutcome(bool Acted, string State, string Reason, bool Done)
    {
        // The code does not tie these flags together. Acted and Done may be set independently of
        // each other.
        this.Acted = Acted;
        this.State = State;
        this.Reason = Reason;
        this.Done = Done;
    }

    /// <summary>
    /// Gets a value indicating whether startup action was taken.
    /// </summary>
    public bool Acted { get; init; }

    /// <summary>
    /// Gets the recovery-state label.
    /// </summary>
    public string State { get; init; }

    /// <summary>
    /// Gets the plain result reason for status and diagnostics.
    /// </summary>
    public string Reason { get; init; }

    /// <summary>
    /// Gets a value indicating whether the phased update can be treated as complete.
    /// </summary>
    public bool Done { get; init; }
}
