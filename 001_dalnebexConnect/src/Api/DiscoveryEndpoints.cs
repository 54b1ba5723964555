using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

// Schema-discovery endpoints: the live browse/scan of a running interface, the import of an
// established variable/IO list, and the binding of chosen signals into the configuration.
//   POST discovery start -> run the interface's browse/scan and return the discovered signals
//   POST import          -> parse an established variable/IO list
//   POST bind            -> bind chosen signals
public static class DiscoveryEndpoints
{
    internal static readonly ConfigValidationProfile BindProfile = ConfigValidationProfile.Legacy(Texts.DiscoveryBindProfileName);

    public static void MapDiscoveryEndpoints(this WebApplication app)
    {
        app.MapPost(ApiPaths.DiscoveryStart, async (
            string interfaceId,
            WorkerManager workerManager,
            DiscoveryResultCache cache,
            CancellationToken ct) =>
        {
            var discoverer = workerManager.GetDiscoverer(interfaceId);
            return await StartDiscoveryAsync(interfaceId, discoverer, ct, cache);
        });

        // The import of a variable/IO list, with a byte-capped request-size limit; the body is
        // read defensively.
        app.MapPost(ApiPaths.Import, ImportAsync)
            .WithMetadata(new RequestSizeLimitAttribute(ImportMaxBytes));

        // Resolve discovery result addressing: the browse row's label (`name`) is not always the
        // established address, so "Add" may resend a display name as `protocolAddress`. Each
        // binding is resolved (exact ProtocolAddress -> exact browse path/name or symbol key) and
        // bound with the resolved address; an ambiguous or missing mapping cannot be saved (422).
        app.MapPost(ApiPaths.Bind, async (
            string interfaceId,
            List<DiscoveryBinding> bindings,
            SignalStore signalStore,
            ConfigStore configStore,
            DiscoveryResultCache cache,
            HttpContext http,
            CancellationToken ct) =>
        {
            var resolutions = bindings
                .Select(b => cache.ResolveAddress(interfaceId, b.ProtocolAddress))
                .ToList();
            // Resolutions line up with bindings by index, so the position i pairs each failed
            // resolution with the binding that produced it.
            var failures = resolutions
                .Select((r, i) => (Resolution: r, Binding: bindings[i]))
                .Where(x => x.Resolution.Code is not null)
                .ToList();
            if (failures.Count > 0)
            {
                // The first failure supplies the top-level error and code. Every failure, with its
                // candidates, is listed below it.
                var failure = failures[0];
                return Results.Json(new
                {
                    error = failure.Resolution.Detail,
                    code = failure.Resolution.Code,
                    failures = failures.Select(x => new { signalName = x.Binding.SignalName, protocolAddress = x.Binding.ProtocolAddress, code = x.Resolution.Code, candidates = x.Resolution.Candidates }).ToList()
                }, statusCode: 422);
            }
            // addresses[i] is the resolved address for bindings[i]. Lookups further down depend on
            // this shared index.
            var addresses = resolutions.Select(r => r.Address).ToList();
            var result = await ConfigEndpoints.LegacyAsync(configStore, BindProfile, draft =>
            {
                var connection = draft.Find(interfaceId);
                if (connection is not null)
                {
                    // The allow-list is checked only for an interface already present in the
                    // draft.
                    var allowList = configStore.EnforceInterfaceAllowList(new ConnectConfig { Interfaces = [connection] });
                    if (!allowList.IsAllowed)
                        return ConfigEndpoints.InterfaceTypeNotAllowedError(allowList);
                }
                // Discovery membership must be ROOT-collision aware, not pooled: the same node under
                // two roots is two distinct signals and never a duplicate (scope F-3).
                var collisions = SignalNameCollision.FindCollisions(draft.Interfaces, interfaceId,
                    bindings.Select(b => b.SignalName));
                if (collisions.Count > 0) return Results.Conflict(SignalNameCollision.BuildErrorResponse(collisions));
                var admission = signalStore.AdmitSignals(interfaceId, bindings.Select(binding => binding.SignalName));
                if (!admission.IsAdmitted) return Results.BadRequest(new { error = admission.Code, code = admission.Code, limit = admission.Limit, admittedCount = admission.AdmittedCount, rejectionCount = admission.RejectedNames.Count, rejectedNames = admission.RejectedNames });
                // Collision and admission checks run even when the interface is absent from the
                // draft. It then returns null, as on success, without adding any signal.
                if (connection is null) return null;
                List<SignalConfig>? createdSignals = null;
                for (var i = 0; i < bindings.Count; i++)
                {
                    var binding = bindings[i];
                    // The writable list is fetched only once a signal needs adding. After that,
                    // checks run against that list, so an address that repeats within this request
                    // is added only once.
                    if (!(createdSignals ?? connection.Signals).Any(s => s.ProtocolAddress == addresses[i]))
                    {
                        createdSignals ??= draft.InterfaceForWrite(interfaceId).Signals;
                        createdSignals.Add(new SignalConfig
                        {
                            ProtocolAddress = addresses[i],
                            Name = binding.SignalName,
                            Type = binding.Type,
                            DataType = binding.DataType ?? Texts.Empty,
                            Record = binding.Record
                        });
                    }
                }
                return null;
            }, Results.Ok(new { saved = true, imported = bindings.Count }), ct, http);
            // Signals are registered only after the configuration save returns 200. A rejected or
            // failed bind leaves the signal store untouched.
            if (result is IStatusCodeHttpResult { StatusCode: 200 })
            {
                foreach (var binding in bindings)
                {
                    // The first type whose name contains a listed type name decides the default,
                    // so the order of these arms matters. Any unmatched type defaults to integer
                    // 0.
                    object defaultValue = binding.Type switch
                    {
                        string t when t.Contains(SignalTypeNames.Bool) => false,
                        string t when t.Contains(SignalTypeNames.Float) => 0f,
                        string t when t.Contains(SignalTypeNames.Int) => 0,
                        string t when t.Contains(SignalTypeNames.String) => Texts.Empty,
                        _ => 0
                    };
                    // Every binding is registered, including ones whose address already existed
                    // and was therefore not added to the configuration.
                    signalStore.Register(binding.SignalName, binding.Type, defaultValue, false);
                }
            }
            return result;
        });
    }

    // ---- Discovery scan activity (T-05-15) ---------------------------------------------------

    // Starts the interface's browse/scan, returning the discovered signals synchronously. The
    // optional `cache` remembers the result so resolve/bind can map a display label back to the
    // established address.
    internal static async Task<IResult> StartDiscoveryAsync(string interfaceId, IDiscoveryCapable? discoverer, CancellationToken ct, DiscoveryResultCache? cache = null, TimeSpan? timeout = null)
    {
        if (discoverer is null)
            return Results.NotFound(new { error = Texts.ErrorInterfaceNotFound + interfaceId + Texts.ErrorNotRunning });

        // The token is linked, so either the caller's cancellation or the timeout stops discovery.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With no timeout given, discovery is limited to 30 seconds.
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        try
        {
            var signals = await discoverer.DiscoverAsync(timeoutCts.Token);
            // Cache the established result so a later `bind` can resolve a display label posted
            // as protocolAddress back to the browsed address.
            cache?.Remember(interfaceId, signals);
            return Results.Ok(new { interfaceId, signals, count = signals.Count });
        }
        // The discovery did not complete in time (or the request was cancelled): surface 408.
        catch (OperationCanceledException)
        {
            // A caller abort and an expired timeout both arrive here and are both reported as 408.
            return Results.StatusCode(StatusCodes.Status408RequestTimeout);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException raised by discovery becomes a 409 carrying its message.
            return Results.Conflict(new { error = ex.Message });
        }
    }

    // ---- Import of a variable/IO list --------------------------------------------------------

    // 16 MiB byte cap: generous for a large Festo variable/IO list, well below any DoS blow-up.
    private const int ImportMaxBytes = 16 * 1024 * 1024;

    // POST import — parse an established Festo variable/IO list. The body is plain text or JSON.
    // A malformed block is reported (D-06), never guessed.
    internal static async Task<IResult> ImportAsync(string interfaceId, string? prefix, HttpRequest request, ConfigStore configStore, DiscoveryResultCache cache, CancellationToken ct)
    {
        // Import validates against the live configuration. A bind made later applies to a draft of
        // it.
        var connection = configStore.Config.Interfaces.FirstOrDefault(i => i.Id == interfaceId);
        if (connection is null)
            return Results.NotFound(new { error = Texts.ErrorInterfaceNotFound + interfaceId + Texts.ErrorNotDefined });
        if (connection.Type != InterfaceTypes.Festo)
            return Results.BadRequest(new { error = Texts.ConfigImportVariableListRequirement });

        // Reject a non-text payload explicitly rather than misparsing arbitrary bytes.
        var contentType = request.ContentType?.Split(';')[0].Trim();
        if (!string.Equals(contentType, Texts.ContentTypeTextPlain, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(contentType, Texts.ContentTypeJson, StringComparison.OrdinalIgnoreCase))
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);

        // Reject as 413 over the byte cap (defence-in-depth alongside the limit attribute).
        if (request.ContentLength > ImportMaxBytes)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

        try
        {
            // Buffer the body with an incremental cap so a chunked upload without a
            // content-length is still bounded.
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await request.Body.ReadAsync(chunk, ct)) > 0)
            {
                // The cap is checked before writing, so the buffer never exceeds 16 MiB. Exactly
                // 16 MiB is accepted; one more byte gets 413.
                if (buffer.Length + read > ImportMaxBytes)
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                buffer.Write(chunk, 0, read);
            }
            // The buffer must be rewound, otherwise the reader starts at the end and sees an empty
            // body.
            buffer.Position = 0;

            using var reader = new StreamReader(buffer);
            var signals = FestoVariableListImport.Parse(await reader.ReadToEndAsync(ct), prefix, out var collisions);

            // Cache the established output so a later `bind` can resolve an operator-supplied
            // label back to the established address.
            cache.Remember(interfaceId, signals);

            return Results.Ok(new { signals, collisions });
        }
        catch (FormatException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            // ASP.NET rejects an oversized body while reading; surface the same explicit 413
            // the content-length check uses.
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        }
    }
}

// The result cache for browsed scan nodes and imported variable/IO lists, keyed by interface.
// Bind may receive a display label (the row's `name`) as protocolAddress instead of the
// established address. `ResolveAddress` resolves such a label to the established address from
// the same connection's cached scan/import result; an ambiguous label or one without an address
// cannot be established.
public sealed class DiscoveryResultCache
{
    public const string AmbiguousCode = "discovery-address-ambiguous";
    public const string MissingCode = "discovery-address-missing";

    /// <summary>
    /// Interface ids are compared ordinally, so ids differing only in case are cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<DiscoveredSignal>> _last = new(StringComparer.Ordinal);

    public void Remember(string interfaceId, IReadOnlyList<DiscoveredSignal> signals)
    {
        // ToList stores a snapshot, so later changes to the caller's list do not alter lookups.
        // The last Remember wins.
        _last[interfaceId] = signals.ToList();
    }

    // Resolves a client-supplied address against the connection's cached result, matching label-like inputs.
    public DiscoveryAddressResolution ResolveAddress(string interfaceId, string clientAddress)
    {
        // An empty address, or an interface with nothing cached, passes through unchanged with no
        // code. Bind then uses the address exactly as the client sent it.
        if (string.IsNullOrEmpty(clientAddress) || !_last.TryGetValue(interfaceId, out var cached))
            return new DiscoveryAddressResolution(clientAddress, null, null, null);

        // An exact target address resolves to itself.
        if (cached.Any(d => string.Equals(d.ProtocolAddress, clientAddress, StringComparison.Ordinal)))
            return new DiscoveryAddressResolution(clientAddress, null, null, null);

        // Exact browse path (or name) or symbol key — distinct targets sharing a label are ambiguous.
        var candidates = cached
            .Where(d => string.Equals(string.IsNullOrEmpty(d.BrowsePath) ? d.Name : d.BrowsePath, clientAddress, StringComparison.Ordinal) ||
                        string.Equals(d.SymbolKey, clientAddress, StringComparison.Ordinal))
            .Select(d => d.ProtocolAddress ?? Texts.Empty)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A label matching nothing passes through unchanged rather than failing.
        if (candidates.Count == 0)
            return new DiscoveryAddressResolution(clientAddress, null, null, null);
        if (candidates.Count > 1)
            return new DiscoveryAddressResolution(clientAddress, DiscoveryResultCache.AmbiguousCode,
                $"{clientAddress} repeats across {candidates.Count} distinct result targets in {interfaceId}",
                candidates.Where(m => m.Length > 0).ToList());

        // A single match whose row has no ProtocolAddress cannot be bound and is reported as
        // missing.
        return string.IsNullOrEmpty(candidates[0])
            ? new DiscoveryAddressResolution(clientAddress, DiscoveryResultCache.MissingCode,
                $"{clientAddress} in {interfaceId} did not resolve to an establishable address",
                null)
            : new DiscoveryAddressResolution(candidates[0], null, null, null);
    }
}

public sealed record DiscoveryAddressResolution(
    string Address, string? Code = null, string? Detail = null, IReadOnlyList<string>? Candidates = null);
