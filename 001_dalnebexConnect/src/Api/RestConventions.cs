namespace dalnebex.Connect.Api;

/// <summary>Shape of Connect's REST routes: every API route lives under <see cref="ApiRoot"/>.</summary>
public static class RestConventions
{
    /// <summary>
    /// This has no trailing slash. ApiPathPrefix adds one and trims leading slashes, so "x" and
    /// "/x" both give "/api/x".
    /// </summary>
    public const string ApiRoot = "/api";

    /// <summary>Sub-path of the "always allow local agents" approval-mode resource.</summary>
    public const string AgentApprovalModeSubPath = "agents/approval-mode";

    /// <summary>The API route for <paramref name="subPath"/> (<c>/api/&lt;subPath&gt;</c>).</summary>
    public static string ApiPathPrefix(string subPath) => ApiRoot + "/" + subPath.TrimStart('/');
}
