namespace dalnebex.Connect.Config;

/// <summary>
/// FMI (Functional Mock-up Interface) plugin settings. The adapter loads
/// one FMU and drives it via P/Invoke into <c>fmi_runtime_host</c>.
/// </summary>
public sealed class FmiSettings
{
    /// <summary>SHA-256 hex over the FMU ZIP bytes. Empty = no integrity check (dev only).</summary>
    public string FmuSha256 { get; set; } = "";

    /// <summary>
    /// Arbitrary operator-chosen label for this instance.
    /// </summary>
    public string InstanceKey { get; set; } = "";

    /// <summary>Fixed-step size. Default 10 ms.</summary>
    public double StepSize { get; set; } = 0.01;

    /// <summary>CoSimulation solver tolerance. Default 1e-6.</summary>
    public double Tolerance { get; set; } = 1e-6;

    /// <summary>
    /// Optional overrides for the FMU's start values, keyed by variable name.
    /// </summary>
    public Dictionary<string, string>? StartOverrides { get; set; }
}
