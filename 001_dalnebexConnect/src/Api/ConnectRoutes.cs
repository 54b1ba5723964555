namespace dalnebex.Connect.Api;

/// <summary>Routes of the JT import group and their query/form fields.</summary>
internal static class ConnectRoutes
{
    public const string Prefix = "/api/import";
    public const string ImportJtSegment = "/jt";
    /// <summary>
    /// Appended to Prefix, this gives "/api/import/jt/jobs/{jobId}", where {jobId} is a route
    /// template parameter.
    /// </summary>
    public const string ImportJtSegmentJobStatus = "/jt/jobs/{jobId}";
    /// <summary>
    /// Field names that clients send. Renaming one breaks callers that still use the old name.
    /// </summary>
    public const string LodParam = "lod";
    public const string UpDirectionParam = "up";
}

/// <summary>Up axis of a JT model.</summary>
internal static class JtUpAxes
{
    public const string Z = "z";
    public const string Y = "y";
}

/// <summary>Family of a refused import (the 413 body's <c>family</c>).</summary>
internal static class ErrorFamily
{
    /// <summary>
    /// The family, code and hint constants appear side by side in the same 413 body.
    /// </summary>
    public const string LicenseCap = "license_cap";
    public const string ConfigCap = "config_cap";
}

/// <summary>Codes of a refused import (the 413 body's <c>code</c>).</summary>
internal static class CadLimitCodes
{
    public const string LicenseCap = "jt_too_large_license";
    public const string ConfigCap = "jt_limit_exceeded";
}

/// <summary>Where the user can raise a limit (the 413 body's <c>hint</c>).</summary>
internal static class HintTarget
{
    public const string License = "license";
    public const string Configuration = "configuration";
}
