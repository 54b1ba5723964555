using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// <c>GET /__open?path=/page</c>: a page of Connect's own local UI opened directly by the user on this machine
/// (<see cref="LocalPageRequest.IsOwnPage"/>) is redirected to that local path; anything else is refused.
/// </summary>
public static class LocalPageEndpoints
{
    /// <summary>
    /// Kept as a constant so other code can build the link to this route from the same value.
    /// </summary>
    public const string OpenPath = "/__open";

    public static void MapLocalPageEndpoints(this WebApplication app, int connectPort)
    {
        var hostSelection = app.Services.GetService<WebHostSelection>();
        // The dev proxy's port is passed on only in Dev mode. In any other mode, or with no
        // WebHostSelection registered, the array is empty.
        int[] devProxyPorts = hostSelection is { Mode: WebHostMode.Dev } ? [hostSelection.DevPort] : [];

        app.MapGet(OpenPath, (HttpContext context, string? path) =>
            {
                if (!LocalPageRequest.IsOwnPage(context, connectPort, devProxyPorts, out var refusal))
                    return Results.Json(new { error = refusal }, statusCode: StatusCodes.Status403Forbidden);
                // Only a path of this host: no scheme, no authority ("//host"), no backslash tricks.
                var target = string.IsNullOrEmpty(path) ? "/" : path;
                // target is never empty here because null or empty became "/", so reading
                // target[0] cannot throw.
                if (target[0] != '/' || target.StartsWith("//", StringComparison.Ordinal) || target.Contains('\\'))
                    return Results.Json(new { error = "refused /__open: path is not a local page" },
                        statusCode: StatusCodes.Status400BadRequest);
                return Results.Redirect(target);
            })
            .WithMetadata(new DisableCorsAttribute());
    }
}
