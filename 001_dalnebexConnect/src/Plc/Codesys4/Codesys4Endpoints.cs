/*
 * Exposes HTTP endpoints for building, loading and inspecting Codesys4 PLC projects tied to Modbus
 * interfaces, and for reading or changing an interface's project source. Build and load run as
 * background jobs through Codesys4Jobs, which callers then poll or cancel by job id. Every
 * operation first turns an interface id or a relative project path into one absolute project path
 * read from ConfigStore. Source changes are made on a config draft inside ApplyAsync, and only
 * after a commit is the interface's project watcher told about the applied source hash.
 */
using System.Globalization;
using System.IO;
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Modbus.Codesys4;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>
/// All members are optional, but ProjectPathAsync needs either InterfaceId or ProjectRelPath;
/// SourceHash may be null, yet a blank string is rejected.
/// </summary>
public sealed record Codesys4LoadRequest(string? InterfaceId = null, string? SourceHash = null, string? ProjectRelPath = null);

public static class Codesys4Endpoints
{
    /// <summary>
    /// Maps the build, load, status and job routes, then the source read and write routes.
    /// </summary>
    public static void MapCodesys4Endpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapCodesys4Operations();
        MapSourceEndpoints(app);
    }

    public static void MapCodesys4Operations(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // The path is resolved before the job is queued, so a bad interface or path fails at once
        // with 400 instead of becoming a failed job.
        app.MapPost("/api/v1/plc/c4/build", async (
            Codesys4BuildRequest request,
            ConfigStore store,
            C4CliRunner runner,
            Codesys4Jobs jobs,
            CancellationToken ct) =>
        {
            var (path, error) = await ProjectPathAsync(request.InterfaceId, request.ProjectRelPath, store, ct);
            return path is null
                ? ProjectError(error!)
                : await jobs.SubmitAsync(async token => await runner.BuildAsync(path, token), ct);
        });

        app.MapPost("/api/v1/plc/c4/load", async (
            Codesys4LoadRequest request,
            ConfigStore store,
            Codesys4Deployer deployer,
            Codesys4Jobs jobs,
            Codesys4BuildState state,
            Codesys4Settings settings,
            CancellationToken ct) =>
        {
            if (request.SourceHash is not null && string.IsNullOrWhiteSpace(request.SourceHash))
                return Results.BadRequest(new { error = "invalid_source_hash", message = "Expected SHA256 source hash." });
            var (path, error) = await ProjectPathAsync(request.InterfaceId, request.ProjectRelPath, store, ct);
            return path is null
                ? ProjectError(error!)
                : await jobs.SubmitAsync(async token =>
                {
                    // The expected build id is the one from the last successful build of this
                    // canonical path, read when the job runs and before loading, so the response
                    // can set it beside the id the target reports.
                    var expected = state.LastSuccessful(Codesys4BuildState.Canonical(path), settings)?.BuildId;
                    var result = await deployer.LoadAsync(path, request.SourceHash, token);
                    return LoadResponse(result, expected);
                }, ct);
        });

        app.MapGet("/api/v1/plc/c4/status", async (string? interfaceId, string? projectRelPath, ConfigStore store,
            Codesys4Deployer deployer, CancellationToken ct) =>
        {
            var (path, error) = await ProjectPathAsync(interfaceId, projectRelPath, store, ct);
            return path is null ? ProjectError(error!) : Results.Ok(StatusResponse(await deployer.StatusAsync(path, ct)));
        });

        // Build and load jobs return a job id; these routes poll a job's result or cancel it by
        // that id.
        app.MapGet("/api/v1/plc/c4/jobs/{jobId}", (string jobId, Codesys4Jobs jobs) => jobs.Poll(jobId));
        app.MapDelete("/api/v1/plc/c4/jobs/{jobId}", (string jobId, Codesys4Jobs jobs) => jobs.Cancel(jobId));
    }

    private static void MapSourceEndpoints(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/v1/plc/c4/source", async (string interfaceId, ConfigStore store, WorkerManager workers, CancellationToken ct) =>
        {
            // The read callback returns a copy of the matching interface instead of the stored
            // instance, and null when no interface has that id.
            var read = await store.ReadAsync(c => c.Interfaces.FirstOrDefault(i => i.Id == interfaceId) is { } found
                ? Codesys4Source.Copy(found)
                : null, ct);
            if (read.Value is null) return Results.NotFound(new { error = "interface_not_found" });
            if (!IsModbus(read.Value)) return Results.BadRequest(new { error = "not_modbus_interface" });
            var watcher = (workers.GetWorker(interfaceId) as ModbusWorker)?.ProjectWatcher;
            Codesys4SourceStatus status;
            // The running watcher is used only when it watches the configured path, compared
            // case-insensitively on Windows; otherwise the project file is read directly for a
            // preview.
            if (watcher is not null && string.Equals(watcher.ProjectPath, read.Value.Modbus?.ProjectSource?.Path,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                status = watcher.Refresh();
            }
            else
            {
                status = Preview(read.Value);
            }
            return Results.Ok(Response(read.Value, status));
        });

        app.MapPost("/api/v1/plc/c4/source", (Codesys4SourceRequest request, ConfigStore store, WorkerManager workers, HttpContext http,
                CancellationToken ct) =>
            ConfigStoreGuard.GuardAsync(() => PostAsync(request, store, http, ct, workers)));
    }

    internal static async Task<IResult> PostAsync(Codesys4SourceRequest request, ConfigStore store,
        HttpContext? http = null, CancellationToken ct = default, WorkerManager? workers = null)
    {
        ConfigPrecondition? precondition = null;
        if (http is not null)
        {
            // A failed If-Match header parse ends the request before the config is touched.
            precondition = ConfigIfMatch.Read(http.Request, out var preconditionError);
            if (preconditionError is not null) return preconditionError;
        }
        IResult? rejection = null;
        Codesys4SourceResponse? response = null;
        InterfaceConfig? appliedInterface = null;
        // The callback returns messages to reject the draft and an empty array to accept it; the
        // HTTP result for a rejection is kept in the captured rejection variable.
        var applied = await store.ApplyAsync(precondition?.Revision, draft =>
        {
            var found = draft.Find(request.InterfaceId);
            if (found is null) { rejection = Results.NotFound(new { error = "interface_not_found" }); return new[] { "Codesys4 source request rejected." }; }
            if (!IsModbus(found)) { rejection = Results.BadRequest(new { error = "not_modbus_interface" }); return new[] { "Codesys4 source request rejected." }; }
            var clone = draft.InterfaceForWrite(request.InterfaceId);
            try
            {
                // A null Path leaves the source as it is, a blank Path clears it, and any other
                // value is stored as an absolute path resolved against the current directory.
                if (request.Path is not null)
                {
                    clone.Modbus ??= new ModbusSettings();
                    clone.Modbus.ProjectSource = string.IsNullOrWhiteSpace(request.Path)
                        ? null
                        : new Codesys4ProjectSource { Path = Path.GetFullPath(request.Path) };
                }
                var projectPath = clone.Modbus?.ProjectSource?.Path;
                // Applying needs a project path, but a plain request that clears or lacks one
                // still succeeds with an Absent status.
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    if (request.Apply)
                        rejection = Results.BadRequest(new { error = "project_source_required", message = "Configure a Codesys4ProjectSource before applying." });
                    else
                        response = Response(clone, new Codesys4SourceStatus(SourceStatusValues.Absent, [], null, null));
                }
                else
                {
                    var project = new Codesys4ProjectReader().Read(projectPath);
                    var status = Codesys4Source.Preview(clone, project);
                    if (request.Apply)
                    {
                        var applyResult = Codesys4Source.Apply(clone, project);
                        // A failed apply answers 409 with the preview taken before the apply and
                        // the apply errors attached.
                        if (!applyResult.Applied)
                            rejection = Results.Conflict(Response(clone, status) with { Errors = applyResult.Errors });
                        else
                        {
                            // The preview is taken again because Apply has changed the clone, so
                            // the status shows the state after the apply.
                            response = Response(clone, Codesys4Source.Preview(clone, project)) with { Applied = true };
                            appliedInterface = Codesys4Source.Copy(clone);
                        }
                    }
                    else response = Response(clone, status);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                rejection = Results.BadRequest(new { error = "invalid_codesys4_project", message = ex.Message });
            }
            return rejection is null ? Array.Empty<string>() : new[] { "Codesys4 source request rejected." };
        }, ConfigValidationProfile.Ops, precondition?.Instance, ct);

        if (http is not null)
        {
            // A revision mismatch overrides every other outcome; otherwise the new revision and
            // instance are stamped on the response even when the request was rejected.
            if (applied.Outcome == ConfigApplyOutcome.RevisionMismatch)
                return ConfigIfMatch.Mismatch(http, applied.Revision, applied.Instance);
            ConfigIfMatch.Stamp(http, applied.Revision, applied.Instance);
        }

        // The watcher learns the applied source and its hash only after a real commit of an
        // applied request.
        if (applied.Outcome is ConfigApplyOutcome.Committed
            && appliedInterface is not null
            && response?.SourceHash is { } sourceHash)
        {
            (workers?.GetWorker(request.InterfaceId) as ModbusWorker)?.ProjectWatcher?.AcceptApplied(appliedInterface, sourceHash);
        }
        // When the store rejects the draft without a rejection set here, the store's validation
        // errors are returned as config_invalid.
        return applied.Outcome == ConfigApplyOutcome.Rejected
            ? rejection ?? Results.BadRequest(new { error = "config_invalid", errors = applied.Errors })
            : Results.Ok(response);
    }

    private static bool IsModbus(InterfaceConfig iface) =>
        string.Equals(iface.Type, InterfaceType.Modbus, StringComparison.OrdinalIgnoreCase);

    private static IResult ProjectError(string message) => Results.BadRequest(new { error = "project_path_invalid", message });

    /// <summary>
    /// An interfaceId takes priority and ignores projectRelPath; it must name a Modbus interface
    /// that has a project source path.
    /// </summary>
    private static async Task<(string? Path, string? Error)> ProjectPathAsync(
        string? interfaceId, string? projectRelPath, ConfigStore store, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(interfaceId))
        {
            var read = await store.ReadAsync(c => c.Interfaces.FirstOrDefault(i => i.Id == interfaceId && IsModbus(i))?.Modbus?.ProjectSource?.Path, ct);
            return string.IsNullOrWhiteSpace(read.Value)
                ? (null, "Interface has no configured Codesys4ProjectSource: '" + interfaceId + "'.")
                : (read.Value, null);
        }
        if (string.IsNullOrWhiteSpace(projectRelPath))
            return (null, "Provide interfaceId or projectRelPath.");
        // The leading slash makes the match cover whole path segments: "a.project" becomes
        // "/a.project", which matches "C:/x/a.project" but not "C:/x/ba.project".
        var suffix = "/" + NormalizeProjectPath(projectRelPath);
        var matches = await store.ReadAsync(c => c.Interfaces
            .Where(i => IsModbus(i) && !string.IsNullOrWhiteSpace(i.Modbus?.ProjectSource?.Path)
                && NormalizeProjectPath(i.Modbus!.ProjectSource!.Path!).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Modbus!.ProjectSource!.Path!)
            .ToArray(), ct);
        // Exactly one match is needed; two interfaces sharing the path must be told apart by
        // interfaceId.
        return matches.Value.Length switch
        {
            1 => (matches.Value[0], null),
            0 => (null, "No Modbus interface uses projectRelPath '" + projectRelPath + "'."),
            _ => (null, "Multiple Modbus interfaces use projectRelPath '" + projectRelPath + "'; pass interfaceId.")
        };
    }

    /// <summary>
    /// Backslashes become slashes and trailing slashes are dropped, so "C:\proj\a.project\" becomes
    /// "C:/proj/a.project".
    /// </summary>
    private static string NormalizeProjectPath(string path) => path.Replace('\\', '/').TrimEnd('/');

    private static object LoadResponse(C4LoadResult result, ushort? expectedBuildId) => new
    {
        result.Ok,
        result.Error,
        loadedBuildId = result.LoadedBuildId?.ToString(CultureInfo.InvariantCulture),
        expectedBuildId = expectedBuildId?.ToString(CultureInfo.InvariantCulture),
        targetError = result.Error,
        result.RolledBack,
        result.BackupDir
    };

    private static object StatusResponse(C4Status status) => new
    {
        status.LastBuild,
        loadedBuildId = status.LoadedBuildId?.ToString(CultureInfo.InvariantCulture),
        versionCheck = status.VersionCheck,
        targetBinding = status.TargetBinding,
        runtimeCounter = status.Counter,
        runtimeCounterAtBuild = status.TargetBinding,
        verificationError = status.VerificationError
    };

    /// <summary>
    /// Read errors are turned into an Unsupported status carrying the message, so the GET route
    /// answers 200 where the POST route would answer 400.
    /// </summary>
    private static Codesys4SourceStatus Preview(InterfaceConfig iface)
    {
        var path = iface.Modbus?.ProjectSource?.Path;
        if (string.IsNullOrWhiteSpace(path)) return new Codesys4SourceStatus(SourceStatusValues.Absent, [], null, null);
        try
        {
            return Codesys4Source.Preview(iface, new Codesys4ProjectReader().Read(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new Codesys4SourceStatus(SourceStatusValues.Unsupported, [], ex.Message, null);
        }
    }

    /// <summary>
    /// Applied starts false; PostAsync sets it with a with-expression after a successful apply.
    /// </summary>
    private static Codesys4SourceResponse Response(InterfaceConfig iface, Codesys4SourceStatus status)
        => new(iface.Id, iface.Modbus?.ProjectSource?.Path, status.Status, status.Conflicts,
            false, status.Error, null, status.SourceHash);
}
