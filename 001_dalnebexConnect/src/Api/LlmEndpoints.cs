namespace dalnebex.Connect.Api;

/// <summary>
/// Response headers of the configuration API that browser clients (the web UI and its LLM tools)
/// must be able to read cross-origin: the revision/instance pairs of the read and write paths.
/// </summary>
public static class LlmEndpoints
{
    /// <summary>Config revision stamped by the write paths (<see cref="ConfigIfMatch"/>).</summary>
    public const string ApiVersionHeader = "X-DalnebexConnect-Revision";
    /// <summary>Config store instance stamped by the write paths.</summary>
    public const string ApiMinorHeader = "X-DalnebexConnect-Instance";
    /// <summary>Config revision of a revisioned read (<see cref="ConfigEndpoints.RevisionHeader"/>).</summary>
    public const string ConfigETagHeader = ConfigEndpoints.RevisionHeader;
    /// <summary>Config store instance of a revisioned read (<see cref="ConfigEndpoints.InstanceHeader"/>).</summary>
    public const string ConfigChangedHeader = ConfigEndpoints.InstanceHeader;
}
