namespace dalnebex.Connect.Core;

public static partial class RemoteHmiLink
{
    /// <summary>appsettings.json keys and the dev-link query parameter the API key middleware reads.</summary>
    private static class Keys
    {
        /// <summary>Top-level bearer API key (<c>ApiKey</c>).</summary>
        public const string ApiKey = "ApiKey";

        /// <summary>Section holding the dev key (<c>Dev:ApiKey</c>).</summary>
        public const string Dev = "Dev";

        /// <summary>Query parameter carrying the dev key.</summary>
        public const string DevKey = "devkey";
    }
}
