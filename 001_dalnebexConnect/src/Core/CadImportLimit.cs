namespace dalnebex.Connect.Core;

/// <summary>An upload limit and who sets it.</summary>
public readonly record struct CadLimit(long Bytes, CadLimitSource Source);

/// <summary>The effective CAD upload limit: the configuration ceiling, lowered by the license cap.</summary>
public static class CadImportLimit
{
    /// <summary>The smaller of the configured and the licensed bytes; a license without a cap (0 bytes, e.g. no
    /// valid license) allows nothing.</summary>
    public static CadLimit Effective(long configuredBytes, long licenseBytes) =>
        licenseBytes < configuredBytes
            ? new CadLimit(Math.Max(0, licenseBytes), CadLimitSource.License)
            : new CadLimit(configuredBytes, CadLimitSource.Configuration);
}

/// <summary>Job states of the JT conversion (snapshot <c>Status</c>).</summary>
public static class CadJobStatus
{
    /// <summary>
    /// Queued and Running are live states. Done and Error are final, and CadConversionJob ignores
    /// Complete or Fail once either is reached.
    /// </summary>
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Done = "done";
    public const string Error = "error";
}
