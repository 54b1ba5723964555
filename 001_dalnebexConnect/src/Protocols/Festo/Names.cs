/*
 * Collects the strings shared by the FestoRscHost stdio client, its self-test and the Festo type
 * map. These are the executable name and self-test flag, the op names, and the field names of the
 * id/op request and id/ok response messages. They also include the pieces of the exit report, the
 * diagnostic texts and the signal type words. Texts that begin with ": " are suffixes, as the exit
 * report shows with the op name in front.
 */
namespace dalnebex.Connect.Protocols.Festo;

/// <summary>Names and messages of the FestoRscHost stdio client, its self-test and the Festo type map.</summary>
internal static class Names
{
    // Bundled host executable
    public const string EnvFestoRscHostPath = "FestoRscHost";   // tool folder: Packages/FestoRscHost, or configuration "ConverterTools:FestoRscHost"
    public const string FestoRscHostExe = "FestoRscHost.exe";
    public const string FlagSelfTest = "--self-test";

    // Operations
    public const string OpConnect = "connect";
    public const string OpShutdown = "shutdown";

    // Request/response fields: {id, op, ...} -> {id, ok, result | error}
    public const string SixId = "id";
    public const string SixOp = "op";
    public const string SixOk = "ok";
    public const string SixError = "error";
    public const string SixResult = "result";
    /// <summary>
    /// SixRedacted is the replacement text that pairs with the password field name.
    /// </summary>
    public const string SixPassword = "password";
    public const string SixRedacted = "***";
    public const string SixUnknown = "unknown";
    public const string SixLf = "\n";

    // Exit report: "<op>: FestoRscHost exited (exit code <code>)" + "\n--- stderr ---\n<tail>"
    public const string SixnExitedExitcodeTextcode = ": FestoRscHost exited (exit code ";
    /// <summary>
    /// Closes the parenthesis opened after the exit code in the exit report.
    /// </summary>
    public const string Tq = ")";
    public const string SixColonNbeginstderrColonResponsestderr = "\n--- stderr ---\n";

    // Diagnostics
    public const string FestoRscHostDiagExe1 = "FestoRscHost executable not found: '";
    /// <summary>
    /// The hint is built from EnvFestoRscHostPath, so renaming that constant also changes the
    /// advised configuration key.
    /// </summary>
    public const string FestoRscHostDiagExe2 = "'. Reinstall dalnebex Connect or set ConverterTools:" + EnvFestoRscHostPath + ".";
    public const string FestoRscHostDiagJob = "FestoRscHost: the process lifetime job could not be created.";
    public const string FestoRscHostDiagAssign = "FestoRscHost: the process could not be assigned to its lifetime job.";
    /// <summary>
    /// Structured logging templates: {Line} and {Message} are placeholders that the logger fills
    /// from its arguments.
    /// </summary>
    public const string FestoRscHostDiagStderr = "FestoRscHost stderr: {Line}";
    public const string FestoRscHostDiagMalformedResponse = ": FestoRscHost sent a malformed response.";
    public const string FestoRscHostDiagProtocol = ": FestoRscHost answered with a response id that does not match the request.";
    public const string FestoRscHostDiagNoError = ": FestoRscHost reported a failure without an error object.";
    public const string FestoRscHostDiagNoResult = ": FestoRscHost reported success without a result object.";
    public const string FestoRscHostDiagExited = "FestoRscHost exited: {Message}";
    public const string FestoRscHostClientDiagQueueWait = ": timed out waiting for an earlier FestoRscHost request to finish.";
    public const string FestoRscHostClientDiagProcessTimeout = ": FestoRscHost did not answer in time and was stopped.";
    public const string FestoRscHostClientDisposedOrStarted = "The FestoRscHost client is disposed or already started.";

    // Signal type vocabulary (SignalValues matches these words)
    public const string TypeBool = "bool";
    public const string TypeInt = "int";
    public const string TypeReal = "real";
    public const string TypeString = "string";
    public const string Empty = "";
}
