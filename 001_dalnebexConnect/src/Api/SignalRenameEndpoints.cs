/*
 * Maps two routes for renaming a signal: a POST that reads an optional configuration If-Match
 * precondition and hands the body, together with the config, signal and worker services, to
 * SignalRenameOperations, and a GET that reports one operation's status by its id.
 */
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace dalnebex.Connect.Api;

/// <summary>Routes of the signal rename (<see cref="SignalRenameOperations"/>): plan or apply, and an operation's status.</summary>
public static class SignalRenameEndpoints
{
    public const string RenamePath = "/api/v1/signals/rename";

    public static void MapSignalRenameEndpoints(this WebApplication app)
    {
        app.MapPost(RenamePath, (SignalRenameRequest body, SignalRenameOperations operations, ConfigStore configStore,
            SignalStore signalStore, WorkerManager workers, HttpContext http, CancellationToken ct) =>
        {
            // A non-null denied result ends the request with that result before any planning or
            // applying runs; otherwise the precondition that was read travels into HandleAsync.
            var precondition = ConfigIfMatch.Read(http.Request, out var denied);
            return denied != null ? Task.FromResult(denied)
                : operations.HandleAsync(body, configStore, signalStore, workers, ct, precondition);
        });
        // Always answers 200 and echoes the id, whatever StatusOf returns for it.
        app.MapGet(RenamePath + "/{operationId}", (string operationId, SignalRenameOperations operations) =>
            Results.Ok(new { operationId, status = operations.StatusOf(operationId) }));
    }
}
