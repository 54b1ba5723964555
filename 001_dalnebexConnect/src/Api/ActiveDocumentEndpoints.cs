/*
 * Handles a POST that switches the loaded project's active document. The handler runs inside
 * ConfigStoreGuard.GuardAsync and refuses with 409 when no project is loaded or when the request
 * names a different project id. Otherwise it passes the document id, path and force flag to
 * ReloadForDocumentAsync, together with a callback that lists the configured interfaces whose
 * workers report Connected. The reload result is flattened into a JSON body, with an optional
 * pending section.
 */
namespace dalnebex.Connect.Api;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using System.Text.Json;

/// <summary>
/// Switches the active document of the loaded project.
/// </summary>
public static class ActiveDocumentEndpoints
{
    public const string ActiveDocumentRoute = "/project/active-document";

    /// <summary>
    /// Both error codes are written into the kind and code fields of the 409 body.
    /// </summary>
    public const string ProjectMismatchCode = "PROJECT_MISMATCH";
    public const string NoProjectCode = "NO_PROJECT";

    public static void MapActiveDocumentEndpoints(this WebApplication app)
    {
        app.MapPost(ActiveDocumentRoute, async (
            ActiveDocumentRequest request,
            ConfigStore store,
            WorkerManager workers,
            ILoggerFactory loggerFactory,
            CancellationToken ct) => await ConfigStoreGuard.GuardAsync(() =>
                HandleAsync(store, workers, request, loggerFactory.CreateLogger(typeof(ActiveDocumentEndpoints)), ct)));
    }

    /// <summary>This endpoint is meaningful only for an already project-bound host; a missing startup project is a hard 409.</summary>
    public static bool IsActiveDocumentSupported(ConfigStore store)
    {
        // Both conditions must hold, so a project-scoped store with a blank root still counts as
        // unsupported.
        return store.IsProjectScoped && !string.IsNullOrWhiteSpace(store.ProjectRoot);
    }

    internal static async Task<IResult> HandleAsync(
        ConfigStore store,
        WorkerManager workers,
        ActiveDocumentRequest request,
        ILogger logger,
        CancellationToken ct)
    {
        if (!IsActiveDocumentSupported(store))
            return Results.Json(new { kind = NoProjectCode, code = NoProjectCode, message = "No project is loaded." }, statusCode: StatusCodes.Status409Conflict);

        // The mismatch check applies only when both ids are non-blank, so a manifest without an id
        // or a request without ProjectId passes through. Ids are trimmed and compared ordinally:
        // "Abc " matches "Abc", but "abc" does not.
        var currentProjectId = store.Manifest?.Id;
        if (!string.IsNullOrWhiteSpace(currentProjectId) &&
            !string.IsNullOrWhiteSpace(request?.ProjectId) &&
            !string.Equals(currentProjectId.Trim(), request!.ProjectId!.Trim(), StringComparison.Ordinal))
        {
            logger.LogWarning("{Route} rejected: request project {RequestedProjectId} differs from loaded {CurrentProjectId}",
                ActiveDocumentRoute,
                request.ProjectId,
                currentProjectId);
            return Results.Json(new
            {
                kind = ProjectMismatchCode,
                code = ProjectMismatchCode,
                message = "PLC general.projectId does not match the loaded Connect project.",
                currentProjectId
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // A null request is tolerated: id and path become null and force becomes false. The
        // interface list is passed as a delegate, so it is computed only if the store invokes it.
        var result = await store.ReloadForDocumentAsync(
            request?.Id,
            request?.Path,
            request?.Force ?? false,
            () => ConnectedInterfaces(store, workers),
            ct);

        // The pending object is null when the result has no pending entry.
        return Results.Ok(new
        {
            ok = true,
            activeProfile = result.ActiveProfile,
            connectRef = result.ConnectRef,
            created = result.Created,
            reloaded = result.Reloaded,
            pending = result.Pending is null ? null : new
            {
                profile = result.Pending.Profile,
                connectRef = result.Pending.ConnectRef,
                connectedInterfaces = result.Pending.ConnectedInterfaces
            },
            activationError = result.ActivationError
        });
    }

    private static IReadOnlyList<string> ConnectedInterfaces(ConfigStore store, WorkerManager workers)
    {
        // Keeps only non-blank interface ids whose worker status exists and equals Connected, in
        // config order. An interface with no status is left out.
        return store.Config.Interfaces
            .Select(iface => iface.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Where(id =>
            {
                var status = workers.GetInterfaceStatus(id);
                return status is not null && status.Value.Status == WorkerStatus.Connected;
            })
            .Select(id => id)
            .ToList();
    }

    public sealed record ActiveDocumentRequest(
        string? ProjectId,
        string? Id,
        string? Path,
        bool? Force);
}
