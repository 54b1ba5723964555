/*
 * Reads one design state from the CADLive plugin in three steps: a structure read (cad.read),
 * paged cad.bodies requests for the bodies whose manifest is new or changed, and a closing
 * inspection that must report the same revision. Bodies whose cached manifest compares equal to
 * the new one are reused, so an unchanged design costs only the structure read and the inspection.
 * The shared fields _cache, _fullRead and _revision change only when every step agrees. A stale
 * revision or a changed body returns a result without state. Errors accepted by IsShapeError
 * become cad-live-topology-invalid.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.CadLive;

/// <summary>The read half: one consistent design state from the CADLive plugin.</summary>
internal sealed partial class CadLiveProtocolSource
{
    /// <summary>
    /// Reads structure and body manifests (<c>cad.read</c>), fetches the body data whose manifest changed in
    /// pages of at most <see cref="MaxPageBytes"/> (<c>cad.bodies</c>), and checks with a closing
    /// <c>cad.open</c> that the revision stood still; otherwise the result has no state and the caller reads again.
    /// </summary>
    public async Task<CadReadResult> ReadStateAsync(JsonElement opening, string? documentId, CadReadContext context,
        CancellationToken ct)
    {
        var designId = opening.GetProperty("designId").GetString();
        var revision = opening.GetProperty("revision").GetInt64();
        var read = await _client.RequestAsync("cad.read", new JsonObject { ["designId"] = designId }, ct).ConfigureAwait(false);

        JsonElement design;
        JsonElement[] occurrences, bodies, joints;
        List<Manifest> manifests;
        try
        {
            design = read.GetProperty("design");
            if (Text(design, "designId") != designId) throw new CadLiveException("cad-live-stale", "ESP selected another design document.");
            // The revision moved on after the opening answer, so the result holds no state and the
            // structure is not mixed with a newer revision.
            if (design.GetProperty("revision").GetInt64() != revision) return new CadReadResult(null!, opening);
            occurrences = read.GetProperty("occurrences").EnumerateArray().ToArray();
            bodies = read.GetProperty("bodies").EnumerateArray().ToArray();
            joints = read.GetProperty("joints").EnumerateArray().ToArray();
            ValidateStructure(occurrences, bodies, joints);
            manifests = read.GetProperty("manifests").EnumerateArray()
                .Select(m => new Manifest(Text(m, "bodyId"), Text(m, "sha256"), Text(m, "format"), m.GetProperty("bytes").GetInt64()))
                .ToList();
        }
        catch (Exception ex) when (IsShapeError(ex))
        {
            throw Invalid("cad-live-topology-invalid");
        }

        // Manifest ids must be unique and sizes non-negative, and every listed body needs a
        // manifest; these breaks count as invalid topology, not as a reason to read again.
        var byId = new Dictionary<string, Manifest>(StringComparer.Ordinal);
        foreach (var manifest in manifests)
            if (manifest.Bytes < 0 || !byId.TryAdd(manifest.Id, manifest)) throw Invalid("cad-live-topology-invalid");
        foreach (var body in bodies)
            if (!byId.ContainsKey(Text(body, "bodyId"))) throw Invalid("cad-live-topology-invalid");

        // A full read, asked for by this source or by the caller's context, bypasses the cache so
        // every body is fetched anew.
        var full = _fullRead || context.FullRead;
        var cache = new Dictionary<string, CachedBody>(StringComparer.Ordinal);
        var missing = new List<Manifest>();
        foreach (var manifest in manifests)
        {
            // A cached body is reused only when its stored manifest compares equal to the new one;
            // everything else goes to the fetch list.
            if (!full && _cache.TryGetValue(manifest.Id, out var cached) && cached.Manifest == manifest) cache[manifest.Id] = cached;
            else missing.Add(manifest);
        }

        foreach (var page in Pages(missing))
        {
            var ids = new JsonArray(page.Select(m => (JsonNode?)JsonValue.Create(m.Id)).ToArray());
            var answer = await _client.RequestAsync("cad.bodies",
                new JsonObject { ["designId"] = designId, ["revision"] = revision, ["bodyIds"] = ids }, ct).ConfigureAwait(false);
            try
            {
                foreach (var item in answer.GetProperty("bodies").EnumerateArray())
                {
                    var id = Text(item, "bodyId");
                    if (!byId.TryGetValue(id, out var manifest)) throw Invalid("cad-live-topology-invalid");
                    // A body flagged tooLarge arrives without data; it is cached with an empty
                    // array and its flag, and skips the size and hash checks.
                    var tooLarge = item.TryGetProperty("tooLarge", out var flag) && flag.ValueKind == JsonValueKind.True;
                    var data = tooLarge ? Array.Empty<byte>() : item.GetProperty("data").GetBytesFromBase64();
                    // Both decoded length and SHA-256 (hex, any case) must match; for example, a
                    // manifest of 1024 bytes with 1020 decoded bytes gives a stateless result.
                    if (!tooLarge && (data.LongLength != manifest.Bytes ||
                            !string.Equals(Convert.ToHexString(SHA256.HashData(data)), manifest.Sha, StringComparison.OrdinalIgnoreCase)))
                        return new CadReadResult(null!, opening); // the body changed after its manifest: read again
                    cache[id] = new CachedBody(manifest, data, tooLarge);
                }
            }
            catch (Exception ex) when (IsShapeError(ex))
            {
                throw Invalid("cad-live-topology-invalid");
            }
        }
        // A body that no page returned would leave the state incomplete, so the read yields no
        // state.
        if (manifests.Any(m => !cache.ContainsKey(m.Id))) return new CadReadResult(null!, opening);

        var closing = await InspectAsync(ct).ConfigureAwait(false);
        // On a changed revision the result carries the closing answer instead of the opening, with
        // no state.
        if (closing.GetProperty("revision").GetInt64() != revision) return new CadReadResult(null!, closing);

        // Cache, full-read flag and revision are committed only here, after all checks passed, so
        // a failed or stale read keeps the previous cache.
        _cache = cache;
        _fullRead = false;
        _revision = revision;
        var state = BuildState(design, revision, occurrences, bodies, joints, cache, read);
        LastGoodState = state;
        return new CadReadResult(state, closing);
    }
}
