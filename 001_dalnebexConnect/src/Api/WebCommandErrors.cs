namespace dalnebex.Connect.Api;

/// <summary>
/// Error codes of the <c>/command</c> REST facade (<see cref="WebCommandEndpoints"/>) for job states and
/// refusals, and the tool-message prefix of the studio selection tool.
/// </summary>
public static class UIStudioAccess
{
    /// <summary>The job or activity no longer exists (410).</summary>
    public const string GoneError = "job_gone";

    /// <summary>The job or activity ended in failure (422).</summary>
    public const string FailedError = "job_failed";

    /// <summary>The tool answered with an error that maps to nothing more specific (422).</summary>
    public const string ToolFailedError = "tool_failed";

    /// <summary>The operator declined the command in the viewer (403).</summary>
    public const string CancelledError = "cancelled_by_user";

    /// <summary>A licence is required for the command (403).</summary>
    public const string LicenseRequiredError = "license_required";

    /// <summary>Message prefix of the selection tool.</summary>
    public const string SelectionPrefix = "ui_select: ";
}

/// <summary>
/// Names, message prefixes and error codes of the viewer's UI-object tools, as the <c>/command</c> facade maps
/// their refusals to HTTP statuses.
/// </summary>
public static class UIObjectAccessTools
{
    /// <summary>Tool family name; <c>Name + "_read_only"</c> is the code of an expired (read-only) session.</summary>
    public const string Name = "ui_object_access";

    /// <summary>Job record kind of an invoked tool job, polled with <c>connect_job_status</c>.</summary>
    public const string Invoke = "invoke";

    /// <summary>Prefix of the gateway's licence-gate messages.</summary>
    public const string LicensePrefix = "MCP gateway: ";

    /// <summary>Message prefix of an address that names no object (404).</summary>
    public const string AddressPrefix = "Unknown address: ";

    /// <summary>Message prefix of a tap target that names no object (404).</summary>
    public const string TapPrefix = "Unknown tap target: ";

    /// <summary>
    /// Message prefixes of the invoke and populate tools. ObjectNotFoundPrefix after either one
    /// marks an object that vanished meanwhile (409).
    /// </summary>
    public const string InvokePrefix = "ui_invoke: ";
    public const string PopulatePrefix = "ui_populate: ";

    /// <summary>Follows a tool prefix when the addressed object vanished meanwhile (409).</summary>
    public const string ObjectNotFoundPrefix = "object not found";

    /// <summary>
    /// Error codes sent in place of the two 404 messages. These strings are what callers receive,
    /// so changing a value changes the code they see.
    /// </summary>
    public const string NotFoundError = "address_not_found";
    public const string TapNotFoundError = "object_not_found";
}
