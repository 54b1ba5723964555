/*
 * Holds the error-code strings of the CADLive plugin API and the session status strings, so
 * callers compare against one shared set.
 */
namespace dalnebex.Connect.Protocols.CadLive;

/// <summary>Stable error codes of the CADLive plugin API and the session states they map to.</summary>
internal static class CadLiveMap
{
    public const string ErrorNotAuthorized = "not-authorized";
    public const string ErrorTimeout = "timeout";
    public const string ErrorUnavailable = "unavailable";
    public const string ErrorTooLarge = "too-large";
    public const string ErrorParse = "parse-error";
    public const string ErrorRuntime = "runtime-error";
    public const string ErrorInvalidArgument = "invalid-argument";

    /// <summary>
    /// Status values form a separate set; the timeout entry has the same text in both sets.
    /// </summary>
    public const string StatusConfigurationError = "configuration-error";
    public const string StatusTimeout = "timeout";
    public const string StatusStopped = "stopped";
    public const string StatusProtocolError = "protocol-error";
    public const string StatusError = "error";
}
