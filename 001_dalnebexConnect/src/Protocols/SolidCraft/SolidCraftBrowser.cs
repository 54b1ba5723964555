using System.Text.Json;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>The browser tab a SolidCraft/CAD Live session sends its design updates to.</summary>
internal interface ISolidCraftBrowser
{
    /// <summary>True when the tab of this incarnation and connection speaks the cadLive transport.</summary>
    bool SupportsCadLive(long incarnation, long connectionId);

    /// <summary>Calls a browser tool with the arguments; <paramref name="key"/> identifies the caller
    /// so a newer call of the same key supersedes an older one.</summary>
    Task<BrowserCallResult> CallAsync(string method, Dictionary<string, JsonElement> args, TimeSpan timeout,
        string key, long incarnation, CancellationToken ct, long connectionId);
}

/// <summary>How a browser call ended: the outcome, the error text when it failed, the answer text when
/// it was answered.</summary>
internal sealed record BrowserCallResult(BrowserCallOutcome Outcome, string? Error = null, string? Result = null)
{
    public static BrowserCallResult Answered(string? result) => new(BrowserCallOutcome.Answered, null, result);
    public static BrowserCallResult Failure(BrowserCallOutcome outcome, string error) => new(outcome, error);
}
