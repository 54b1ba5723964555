/*
 * Holds the fixed strings the discovery endpoints use for messages, profile names and content
 * types.
 */
namespace dalnebex.Connect.Api;

/// <summary>Texts of the discovery endpoints (<see cref="DiscoveryEndpoints"/>).</summary>
internal static class Texts
{
    public const string Empty = "";
    /// <summary>Validation profile name of a discovery bind.</summary>
    public const string DiscoveryBindProfileName = "legacy-discovery-bind";
    /// <summary>
    /// Ends with a space while the two suffixes start with one, so they join around an interface
    /// id, e.g. "Interface plc1 is not defined".
    /// </summary>
    public const string ErrorInterfaceNotFound = "Interface ";
    public const string ErrorNotRunning = " is not running or does not support discovery";
    public const string ErrorNotDefined = " is not defined";
    public const string ConfigImportVariableListRequirement = "A variable list can only be imported into a Festo interface.";
    public const string ContentTypeTextPlain = "text/plain";
    public const string ContentTypeJson = "application/json";
}
