namespace dalnebex.Connect.Api;

/// <summary>Route constants of the gateway API.</summary>
public static partial class ApiRoutes
{
    public static class Updates
    {
        /// <summary>
        /// Both routes are absolute paths, not relative to a group.
        /// </summary>
        public const string Status = "/api/update/status";
        public const string Apply = "/api/update/apply";
    }
}
