using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Api;

namespace dalnebex.Connect.Security;

/// <summary>
/// The single CORS policy, evaluated per request, so a hot-reloaded origin answers its preflight.
///
/// AllowAnyMethod is unconditional on purpose: origin admission is decided here, the endpoints themselves bound the
/// methods they accept.
/// </summary>
public sealed class OriginCorsPolicyProvider : ICorsPolicyProvider
{
    private readonly OriginPolicy _policy;

    public OriginCorsPolicyProvider(OriginPolicy policy)
    {
        _policy = policy;
    }

    public static readonly string[] ExposedConfigHeaders =
    [
        LlmEndpoints.ApiVersionHeader,
        LlmEndpoints.ApiMinorHeader,
        LlmEndpoints.ConfigETagHeader,
        LlmEndpoints.ConfigChangedHeader,
    ];

    public Task<CorsPolicy?> GetPolicyAsync(HttpContext? context, string policyName)
    {
        var policy = new CorsPolicyBuilder();
        if (_policy.LegacyWildcard)
        {
            // No AllowCredentials here: ASP.NET Core refuses to build a policy that allows any
            // origin together with credentials.
            policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
        }
        else
        {
            // A preflight is decided on the method the browser asks about, every other request on its own method.
            var method = HttpMethods.IsOptions(context!.Request.Method)
                ? context.Request.Headers["Access-Control-Request-Method"].ToString()
                : context.Request.Method;
            // Official web origins are admitted only for POST or DELETE on an FMU trust path;
            // other methods and paths rest on the configured origins alone.
            var fmuTrustMethod = OriginPolicy.IsFmuTrustPath(context.Request.Path) &&
                                 (HttpMethods.IsPost(method) || HttpMethods.IsDelete(method));
            policy.SetIsOriginAllowed(origin => _policy.IsCorsOriginAllowed(origin) || (fmuTrustMethod && OriginPolicy.IsOfficialWebOrigin(origin)))
                  .AllowAnyMethod().AllowAnyHeader().AllowCredentials();
        }
        // Set in both branches, so browser scripts can always read the API version and config
        // headers.
        policy.WithExposedHeaders(ExposedConfigHeaders);
        return Task.FromResult<CorsPolicy?>(policy.Build());
    }
}
