/*
 * Reports a download's staged path, or the reason it failed.
 */
namespace dalnebex.Connect.Update;

public sealed record UpdateDownloadResult(string? Path, string? Reason)
{
    public bool Succeeded => Reason == null && Path != null;
}
