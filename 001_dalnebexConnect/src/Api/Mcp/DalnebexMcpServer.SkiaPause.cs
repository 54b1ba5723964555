namespace dalnebex.Connect.Api.Mcp;

public static partial class DalnebexMcpServer
{
    /// <summary>
    /// Answer of the viewer-service (kiosk simulation) routes where the service cannot run: only Windows and
    /// Linux desktops host the kiosk browser.
    /// </summary>
    public static class SkiaPause
    {
        /// <summary>
        /// Free text for the user. OpenSimUnavailableState is the machine-readable reason, so only
        /// that value has to stay fixed.
        /// </summary>
        public const string OpenSimUnavailableMessage =
            "The viewer service (kiosk simulation) is not available on this platform; it runs on Windows and Linux desktops only.";

        /// <summary>Equals the reason the CLI reads from a 501 answer.</summary>
        public const string OpenSimUnavailableState = "unsupported";
    }
}
