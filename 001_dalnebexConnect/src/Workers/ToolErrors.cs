namespace dalnebex.Connect.Workers;

/// <summary>
/// A tool call timed out.
/// </summary>
public sealed class WebViewerCallTimeoutException : TimeoutException
{
    /// <summary>
    /// A null tool prints as empty quotes. The "0" format rounds the timeout to whole seconds, so
    /// 2.6 s reads as 3 s and 0.4 s as 0 s.
    /// </summary>
    public WebViewerCallTimeoutException(string? tool, long callId, TimeSpan timeout)
        : base($"The viewer did not answer '{tool}' (call {callId}) within {timeout.TotalSeconds:0} s; the call is parked and its late answer is kept.")
    {
        Tool = tool;
        CallId = callId;
        Timeout = timeout;
    }

    /// <summary>The timed-out tool name.</summary>
    public string? Tool { get; }

    /// <summary>The tool call id.</summary>
    public long CallId { get; }

    /// <summary>The timeout that elapsed.</summary>
    public TimeSpan Timeout { get; }
}

/// <summary>
/// An AI Server tool call was refused because the AI Server is switched off.
/// The <see cref="Prefix"/> is the leading marker of the refusal message.
/// </summary>
public sealed class AiDisabledException(string tool) : InvalidOperationException(MessageFor(tool))
{
    /// <summary>Leading marker of <see cref="InvalidOperationException.Message"/>.</summary>
    public const string Prefix = "AI_DISABLED:";

    /// <summary>The refused tool's name.</summary>
    public string Tool { get; } = tool;

    /// <summary>The refusal message for the given tool.</summary>
    public static string MessageFor(string tool) =>
        $"{Prefix} The AI Server is switched off, so its MCP tool '{tool}' is unavailable. " +
        $"Inform the user that the Real Virtual AI Server is switched off in Connect - use the " +
        $"'Connect to AI Server' button on Connect's Start page (yellow Undo button on the On " +
        $"screen) to switch it on again. These AI Server tools are no longer in your tool list - " +
        $"do NOT retry this call until you have informed the user.";
}

/// <summary>
/// A tool call was interrupted because the owner of the control path changed.
/// </summary>
public sealed class WebViewerOwnerChangedException : InvalidOperationException
{
    /// <summary>The interrupted tool name.</summary>
    public string? Tool { get; }

    /// <summary>
    /// Id of the interrupted call; together with Tool it identifies which call was cut off.
    /// </summary>
    public long CallId { get; }
}
