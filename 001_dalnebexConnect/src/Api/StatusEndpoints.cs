/*
 * Serves GET /api/status, a read-only document that BuildStatus assembles from the config store,
 * the worker manager, and the optional write-gate stats and write-seat registry. The active
 * profile is resolved by case-insensitive name, and its model and bound documents are listed. Each
 * configured interface is then projected with its platform or delivery admission, worker status,
 * health, diagnostics and gate counters. The whole object passes through SecretRedactor.Project
 * before it is returned.
 */
using Microsoft.Net.Http.Headers;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>
/// Read-only runtime status: instance, active profile, write seats and the per-interface
/// worker health.
/// </summary>
public static class StatusEndpoints
{
    public static void MapStatusEndpoints(this WebApplication app)
    {
        app.MapGet("/api/status", (
            ConfigStore cfg,
            WorkerManager workers,
            WriteGateStats gateStats,
            HttpContext context) =>
        {
            // WriteSeatRegistry comes from GetService, so it may be absent; enforced then reports
            // false and writeSeatStatus is null.
            return Results.Ok(BuildStatus(cfg, workers, gateStats,
                context.RequestServices.GetService<WriteSeatRegistry>()));
        });
    }

    public static object BuildStatus(
        ConfigStore cfg, WorkerManager workers, WriteGateStats? gateStats = null, WriteSeatRegistry? writeSeats = null)
    {
        // A blank or whitespace profile name counts as no active profile.
        var activeProfile = string.IsNullOrWhiteSpace(cfg.Config.ActiveProfile) ? null : cfg.Config.ActiveProfile;
        // Example: ActiveProfile "Line1" matches a profile named "line1". When no profile matches,
        // profile is null, so documents is empty and profileModel and activeProfileRef are null.
        var profile = activeProfile is null
            ? null
            : Snapshot(cfg.Config.Profiles).FirstOrDefault(p => string.Equals(p.Name, activeProfile, StringComparison.OrdinalIgnoreCase));
        var model = profile?.Model;
        IReadOnlyList<string> documents = profile is null ? Array.Empty<string>() : cfg.DocumentsBoundTo(profile);
        return SecretRedactor.Project(new
        {
            writeSeats = new
            {
                supported = true,
                perMachine = true,
                enforced = writeSeats?.Enforced ?? false,
                gateOnTagStore = true,
                gateOnReconnectWrite = true,
                gateOnHosting = true,
            },
            writeSeatStatus = writeSeats?.StatusInfo,
            configRevision = cfg.Revision,
            instance = cfg.Instance,
            activeProfile,
            activeProfileRef = profile?.Ref,
            documents,
            secretFailures = cfg.SecretFailures.Select(f => new
            {
                interfaceId = f.InterfaceId,
                fieldPath = f.FieldPath,
                reference = f.Reference,
                reason = f.Reason,
            }),
            profileModel = string.IsNullOrWhiteSpace(model) ? null : model,
            interfaces = Snapshot(cfg.Config.Interfaces).Select(i =>
            {
                // Explicit status for interfaces not admitted on this platform or delivery.
                var admission = workers.GetInterfaceTypeAdmission(i.Type);
                // The status is nullable; GetValueOrDefault deconstructs default values when no
                // worker state exists, and state.HasValue below still tells that case apart.
                var state = workers.GetInterfaceStatus(i.Id);
                (WorkerStatus status, string? error, object? health, IReadOnlyList<SignalIssue>? diagnostics, ReadHealth? healthDetails) = state.GetValueOrDefault();
                var write = workers.GetWorker(i.Id)?.WriteHealth;
                // Precedence for status and error: ExcludedOnPlatform beats NotAllowedInDelivery,
                // which beats the worker state. An enabled interface with no state, and any
                // disabled one, report "Disabled".
                var excluded = admission == InterfaceTypeAdmission.ExcludedOnPlatform;
                var notAllowed = admission == InterfaceTypeAdmission.NotAllowedInDelivery;
                // Null when no gate stats were passed, which makes configBlocked and recentSignals
                // null as well.
                var snapshot = gateStats?.Snapshot(i.Id);
                return new
                {
                    id = i.Id,
                    type = i.Type,
                    enabled = i.Enabled,
                    status = excluded ? "ExcludedOnPlatform"
                        : notAllowed ? "NotAllowedInDelivery"
                        : i.Enabled ? (state.HasValue ? status.ToString() : "Disabled") : "Disabled",
                    error = excluded ? $"{i.Type} ist auf dieser Plattform ausgeschlossen" + Resources.Rest.ExcludedSuffix
                        : notAllowed ? $"{i.Type} ist in dieser Build nicht freigegeben" + Resources.Rest.StatsNotAllowedSuffix
                        : error,
                    health,
                    writeHealth = write,
                    diagnostics = diagnostics is { Count: > 0 }
                        ? diagnostics.Select(d => new { signal = d.Signal, kind = d.Kind, message = d.Message, topic = d.Topic })
                        : null,
                    configRevision = WriteGateStats.ConfigRevision(i),
                    configBlocked = snapshot?.Blocked,
                    recentSignals = snapshot?.RecentSignals,
                    // Read-lifecycle counters; null while no worker ran.
                    readHealth = healthDetails is null ? null : new
                    {
                        boundReadTags = healthDetails.BoundReadTags,
                        tagsWithValidValue = healthDetails.TagsWithValidValue,
                        progress = healthDetails.Progress,
                        workerGeneration = healthDetails.WorkerGeneration,
                        progressIsPeriodic = healthDetails.ProgressIsPeriodic,
                    },
                };
            }).ToArray(),
        });
    }

    /// <summary>
    /// Copies the list into an array without null entries, so serializing the status does not
    /// enumerate a list that another thread may be changing.
    /// </summary>
    internal static T[] Snapshot<T>(IReadOnlyList<T> items)
        where T : class
    {
        // Where plus ToArray builds a new array in one pass; the null-forgiving operator only
        // tells the compiler the nulls are gone.
        return items.Where(x => x is not null).ToArray()!;
    }
}
