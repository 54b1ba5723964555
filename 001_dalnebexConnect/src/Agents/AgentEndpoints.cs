/*
 * Maps the agent HTTP API onto one route group that carries a license-feature requirement and a
 * shared endpoint filter, so every handler below runs only after those checks pass. The filter
 * returns 404 when agents are disabled in AgentOptions, and 503 when a configured token is blank.
 * Handlers delegate to AgentStore, AgentRunService, AgentBackendRegistry,
 * AgentBackendVerificationService and AgentEgressConsentService, and turn their results into
 * status codes. Most handlers that take a name or id map an ArgumentException from those services
 * to 400 with the exception message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using caa;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Agents;

/// <summary>
/// Response body of the backend status endpoint: Degraded comes from the registry, Errors from the
/// options' validation errors, Backends holds one item per registry definition, and Classes holds
/// one entry per fixed agent class.
/// </summary>
public sealed record AgentBackendsStatus(
    bool Degraded,
    IReadOnlyList<string> Errors,
    IReadOnlyList<AgentBackendStatusItem> Backends,
    IReadOnlyList<AgentClassBackendStatus> Classes);

/// <summary>
/// Built only by ResolveClassStatus: on success Backend holds the resolved snapshot and Error is
/// null; on an admission failure Backend is null and Error holds the exception's Code.
/// </summary>
public sealed record AgentClassBackendStatus(
    string AgentClass,
    AgentBackendSnapshot? Backend,
    string? Error);

/// <summary>
/// Registers the experimental Agents HTTP endpoints.
/// </summary>
public static class AgentEndpoints
{
    /// <summary>
    /// Call once at startup on the built WebApplication; because every route is added to the same
    /// group, none of them skips the license requirement or the filter.
    /// </summary>
    public static void MapAgentEndpoints(this WebApplication app)
    {
        // The group-level license gate applies to every agent endpoint.
        var agents = app.MapGroup(caa.fqz.aUB())
            .RequireLicenseFeature(caa.fqz.aMH());

        // The Enabled check comes first, so a disabled feature answers 404 even when the token is
        // missing. A missing, empty or whitespace-only configuration value stops the request with
        // a JSON 503 before any handler or service runs.
        agents.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var options = http.RequestServices.GetRequiredService<AgentOptions>();
            if (!options.Enabled) return Results.NotFound();
            var token = http.RequestServices.GetRequiredService<IConfiguration>()[caa.fqz.Sd()];
            if (string.IsNullOrWhiteSpace(token))
                return Results.Json(new { error = caa.fqz.CTk() }, statusCode: StatusCodes.Status503ServiceUnavailable);
            return await next(context).ConfigureAwait(false);
        });

        agents.MapGet(caa.fqz.Ex(), async (
            AgentStore store,
            CancellationToken ct) =>
            Results.Ok(await store.ListAsync(ct).ConfigureAwait(false)));

        // Each definition is resolved by its id and awaited for its verification status one after
        // another, so the response time grows with the number of definitions and with the slowest
        // verification.
        agents.MapGet(caa.fqz.biI(), async (
            AgentBackendRegistry backends,
            AgentBackendVerificationService verification,
            AgentOptions options,
            CancellationToken ct) =>
        {
            var items = new List<AgentBackendStatusItem>();
            foreach (var definition in backends.Definitions)
            {
                var resolved = backends.ResolveById(definition.Id);
                items.Add(new AgentBackendStatusItem(
                    definition.Id,
                    definition.Transport,
                    definition.ModelProvider,
                    definition.Model,
                    definition.Region,
                    definition.ToolCalling,
                    backends.GetReadiness(resolved),
                    definition.ConfigSource,
                    await verification.GetStatusAsync(resolved, ct).ConfigureAwait(false)));
            }
            // ResolveClassStatus absorbs admission failures, so one class that cannot be resolved
            // shows up as an error entry instead of failing the whole response.
            var classes = new[]
            {
                ResolveClassStatus(backends, caa.fqz.aPz()),
                ResolveClassStatus(backends, caa.fqz.bHo()),
            };
            return Results.Ok(new AgentBackendsStatus(
                backends.IsDegraded,
                options.BackendValidationErrors,
                items,
                classes));
        });

        // Rate limiting and busy outcomes are checked first and win over the verification status;
        // only then does one specific status value give 503. Every case returns the full outcome
        // as the body.
        agents.MapPost(caa.fqz.bii(), async (
            string name,
            AgentBackendVerificationService verification,
            CancellationToken ct) =>
        {
            var outcome = await verification.VerifyAsync(name, ct).ConfigureAwait(false);
            if (outcome.RateLimited || outcome.Busy)
                return Results.Json(outcome, statusCode: StatusCodes.Status429TooManyRequests);
            if (outcome.Verification.Status == caa.fqz.Rn())
                return Results.Json(outcome, statusCode: StatusCodes.Status503ServiceUnavailable);
            return Results.Ok(outcome);
        });

        // A null result from the store means no such definition and gives 404; input the store
        // rejects with ArgumentException gives 400.
        agents.MapGet(caa.fqz.biJ(), async (
            string name,
            AgentStore store,
            CancellationToken ct) =>
        {
            try
            {
                var definition = await store.GetAsync(name, ct).ConfigureAwait(false);
                return definition is null ? Results.NotFound() : Results.Ok(definition);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The route name must equal the body's Name under ordinal, case-sensitive comparison, so
        // "Foo" against "foo" returns 400 before the store is touched. On success the submitted
        // definition is echoed back, not a re-read copy.
        agents.MapPut(caa.fqz.biJ(), async (
            string name,
            AgentDefinition definition,
            AgentStore store,
            CancellationToken ct) =>
        {
            if (!string.Equals(name, definition.Name, StringComparison.Ordinal))
                return Results.BadRequest(new { error = caa.fqz.CTL() });
            try
            {
                await store.SaveAsync(definition, ct).ConfigureAwait(false);
                return Results.Ok(definition);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The store's boolean decides between 204 for a removed definition and 404 when nothing
        // was deleted.
        agents.MapDelete(caa.fqz.biJ(), async (
            string name,
            AgentStore store,
            CancellationToken ct) =>
        {
            try
            {
                var deleted = await store.DeleteAsync(name, ct).ConfigureAwait(false);
                return deleted ? Results.NoContent() : Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Only the first value of the named request header is passed as the key; when the header
        // is absent the key is null.
        agents.MapPost(caa.fqz.bij(), async (
            string name,
            HttpRequest request,
            AgentRunService service,
            CancellationToken ct) =>
        {
            var key = request.Headers[caa.fqz.BHb()].FirstOrDefault();
            AgentRunStartResult result;
            try
            {
                result = await service.StartManualAsync(name, key, ct).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }

            // Started returns 202 with a location made from a fixed prefix plus the run id, and
            // relies on Run being set for that status. RateLimited and QueueFull both return 429
            // with the lowercased enum name, for example "ratelimited" or "queuefull". Any status
            // not listed falls to 503, using the result's Error or a fixed message when Error is
            // null.
            return result.Status switch
            {
                AgentRunStartStatus.Started => Results.Accepted(caa.fqz.CTl() + result.Run!.RunId, result.Run),
                AgentRunStartStatus.Existing => Results.Ok(result.Run),
                AgentRunStartStatus.NotFound => Results.NotFound(),
                AgentRunStartStatus.Disabled => Results.Conflict(new { error = caa.fqz.CTM() }),
                AgentRunStartStatus.Overlap => Results.Conflict(new { error = caa.fqz.CkW() }),
                AgentRunStartStatus.RateLimited or AgentRunStartStatus.QueueFull => Results.Json(
                    new { error = result.Status.ToString().ToLowerInvariant() },
                    statusCode: StatusCodes.Status429TooManyRequests),
                AgentRunStartStatus.ConsentDenied => Results.Json(
                    new { error = result.Error }, statusCode: StatusCodes.Status403Forbidden),
                _ => Results.Json(new { error = result.Error ?? caa.fqz.CTm() },
                    statusCode: StatusCodes.Status503ServiceUnavailable),
            };
        });

        // Same pattern as the definition lookup: null gives 404 and ArgumentException gives 400.
        agents.MapGet(caa.fqz.biK(), async (
            string runId,
            AgentStore store,
            CancellationToken ct) =>
        {
            try
            {
                var run = await store.GetRunAsync(runId, ct).ConfigureAwait(false);
                return run is null ? Results.NotFound() : Results.Ok(run);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Returns whatever list the store produces for the given agent; only an ArgumentException
        // turns into 400.
        agents.MapGet(caa.fqz.bik(), async (
            string agent,
            AgentStore store,
            CancellationToken ct) =>
        {
            try
            {
                return Results.Ok(await store.ListRunsAsync(agent, ct).ConfigureAwait(false));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // A null from CancelAsync gives 404; otherwise the run returned by the service is the
        // body.
        agents.MapPost(caa.fqz.biL(), async (
            string runId,
            AgentRunService service,
            CancellationToken ct) =>
        {
            try
            {
                var run = await service.CancelAsync(runId, ct).ConfigureAwait(false);
                return run is null ? Results.NotFound() : Results.Ok(run);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Answers 409 with a fixed error for every request, without reading input or calling any
        // service.
        agents.MapPost(caa.fqz.bil(), () =>
            Results.Conflict(new { error = caa.fqz.CkL() }));

        // Same fixed 409 response as the previous route, on a different path.
        agents.MapPost(caa.fqz.biM(), () =>
            Results.Conflict(new { error = caa.fqz.CkL() }));

        // The property pattern matches any non-null consent, which is returned with 200; a null
        // from the service gives 404.
        agents.MapGet(caa.fqz.bim(), async (
            AgentEgressConsentService consent,
            CancellationToken ct) =>
            await consent.GetAsync(ct).ConfigureAwait(false) is { } value
                ? Results.Ok(value)
                : Results.NotFound());

        // The saved value is echoed back as received; validation failures the service raises as
        // ArgumentException become 400.
        agents.MapPut(caa.fqz.bim(), async (
            AgentEgressConsent value,
            AgentEgressConsentService consent,
            CancellationToken ct) =>
        {
            try
            {
                await consent.SaveAsync(value, ct).ConfigureAwait(false);
                return Results.Ok(value);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }

    /// <summary>
    /// Only AgentAdmissionException is turned into an error entry carrying its Code; any other
    /// exception propagates and fails the status request.
    /// </summary>
    private static AgentClassBackendStatus ResolveClassStatus(
        AgentBackendRegistry registry,
        string agentClass)
    {
        try
        {
            return new AgentClassBackendStatus(
                agentClass,
                registry.ResolveForClass(agentClass).Snapshot,
                null);
        }
        catch (AgentAdmissionException ex)
        {
            return new AgentClassBackendStatus(agentClass, null, ex.Code);
        }
    }
}
