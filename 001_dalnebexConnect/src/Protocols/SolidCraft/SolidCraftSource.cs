using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Protocols.CadLive;

namespace dalnebex.Connect.Protocols.SolidCraft
{
    /// <summary>
    /// Connects the CadLive observation loop to a SolidCraft CAD app through its control client.
    /// </summary>
    internal sealed class SolidCraftSource : ICadLiveSource, IDisposable
    {
        private readonly SolidCraftControlClient _client;
        private readonly SolidCraftIdentityStore _identityStore;
        private readonly ILogger _logger;
        private readonly string _sessionId;

        private SolidCraftBodyIdentity? _identity;
        private string? _identityDesignKey;
        private string? _identityDocumentId;
        private bool _documentIdUnsupported;
        private bool _instanceReplaced;
        private ScIdentityResult? _identityResult;
        private readonly ConcurrentQueue<(string Name, string Uuid)> _identityAnswers = new();
        // Cache keyed by the export's content hash, so unchanged geometry is not re-fingerprinted.
        private readonly Dictionary<string, ScFingerprint> _fingerprints = new(StringComparer.Ordinal);

        public SolidCraftSource(Func<int, string?> tokenReader, SolidCraftIdentityStore identityStore, ILogger logger, string sessionId)
        {
            _client = new SolidCraftControlClient(tokenReader);
            _identityStore = identityStore;
            _logger = logger;
            _sessionId = sessionId;
        }

        public string Source => caa.fqz.ZG();

        public bool IsConnected => _client.IsConnected;

        internal string? ConnectedToken => _client.ConnectedToken;

        /// <summary>Total control-API calls this connection has made since it was opened.</summary>
        internal long RequestCount => _client.RequestCount;

        /// <summary>Control-API calls by method since the connection was opened.</summary>
        internal IReadOnlyDictionary<string, int> RequestsByMethod => _client.RequestsByMethod;

        /// <summary>Export requests this connection has made since it was opened.</summary>
        internal int ExportCount { get; private set; }

        /// <summary>Identity metadata writes this connection has made since it was opened.</summary>
        internal int MetadataWrites { get; private set; }

        internal SolidCraftBodyIdentity? Identity => _identity;

        public Task ConnectAsync(int port, int connectTimeoutMs, int responseTimeoutMs, CancellationToken ct) => _client.ConnectAsync(port, connectTimeoutMs, responseTimeoutMs, ct);

        public Task<JsonElement> InspectAsync(CancellationToken ct) => _client.InspectAsync(ct);

        public void ResolveIdentity(string name, string uuid) => _identityAnswers.Enqueue((name, uuid));

        public void Close() => _client.Close();

        public void Dispose() => _client.Dispose();

        public async Task<CadReadResult> ReadStateAsync(JsonElement opening, string? documentId, CadReadContext context, CancellationToken ct)
        {
            // Reset on every read. PrepareIdentity may set it, and the result reports it only for
            // this read.
            _instanceReplaced = false;
            // The revision is taken before components, joints and exports are read, then compared
            // with a closing inspect. A change in between means the reads may mix two design
            // states.
            var startRevision = SolidCraftDesignState.ReadRevision(opening);
            var components = await _client.ExecuteAsync("bridge.components", new JsonObject { ["settings"] = true, ["appearance"] = true }, ct).ConfigureAwait(false);
            var joints = await _client.ExecuteAsync("read.joints", new JsonObject(), ct).ConfigureAwait(false);
            var exports = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Duplicate body uuids are exported once, so ExportCount counts requests actually
            // sent, not bodies listed.
            foreach (var (uuid, _) in SolidCraftDesignState.ReadInspectBodies(opening))
                if (!exports.ContainsKey(uuid))
                {
                    ++ExportCount;
                    exports[uuid] = await _client.ExportBodyAsync(uuid, ct).ConfigureAwait(false);
                }
            var closing = await _client.InspectAsync(ct).ConfigureAwait(false);
            if (SolidCraftDesignState.ReadRevision(closing) != startRevision)
                return new(null, closing, null, false);

            // The read is also discarded when the active document no longer equals the caller's
            // documentId. The comparison is ordinal, so two nulls match.
            var documentIdNow = await ReadDocumentIdAsync(ct).ConfigureAwait(false);
            if (!string.Equals(documentIdNow, documentId, StringComparison.Ordinal))
                return new(null, closing, null, false);

            // Identity is prepared only after the snapshot is known to be consistent, so a
            // discarded read never touches the store.
            var identityUnavailable = PrepareIdentity(opening, documentId, context);
            if (identityUnavailable is not null)
                return new(null, closing, identityUnavailable, false);

            var fingerprints = new Dictionary<string, ScFingerprint>(StringComparer.Ordinal);
            foreach (var (designUuid, bytes) in exports)
            {
                // Bodies without a fingerprint are left out of the reconcile input but still go to
                // Parse with their export bytes.
                var fingerprint = FingerprintOf(bytes);
                if (fingerprint is not null)
                    fingerprints[designUuid] = fingerprint;
            }
            // Queued answers are applied before Reconcile so they count in this read. _identity is
            // non-null here, because PrepareIdentity returns null only after setting it.
            while (_identityAnswers.TryDequeue(out var answer))
                _identity!.Resolve(answer.Name, answer.Uuid);
            // Names and entry come from the opening inspect, the same snapshot the exports were
            // taken against.
            _identityResult = _identity!.Reconcile(SolidCraftDesignState.ReadInspectBodyNames(opening), fingerprints, SolidCraftBodyIdentity.EntryOf(opening));
            var state = SolidCraftDesignState.Parse(opening, components, joints, exports, _identityResult);
            return new(state, closing, null, _instanceReplaced);
        }

        /// <summary>
        /// Attaches the document's identity. Persisted knowledge is reused while its document, design file, and
        /// body set are untouched. Returns null when usable identity is in place.
        /// </summary>
        private string? PrepareIdentity(JsonElement inspect, string? documentId, CadReadContext context)
        {
            var revision = SolidCraftDesignState.ReadRevision(inspect);
            var path = SolidCraftDesignState.ReadPath(inspect);
            var name = SolidCraftDesignState.ReadName(inspect);
            // A saved design keys on its path. An unsaved one keys on the prefix plus the document
            // id, or plus the name when there is no id.
            var designKey = path ?? (documentId is not null ? caa.fqz.bpB() + documentId : caa.fqz.bpB() + name);
            var designChanged = !string.Equals(path, context.Path, StringComparison.Ordinal) || !string.Equals(name, context.Name, StringComparison.Ordinal);
            var entry = SolidCraftBodyIdentity.EntryOf(inspect);

            // Only unsaved designs reach this check, since a saved one is keyed by path.
            if (path is null && _identity is not null && documentId is not null && _identityDocumentId is not null && !string.Equals(documentId, _identityDocumentId, StringComparison.Ordinal))
            {
                // An unsaved design whose active document differs from the one the identity was attached to.
                _instanceReplaced = true;
            }

            // Held knowledge is dropped when the context is new, the revision went back, the instance was
            // replaced, or the design changed to one the held identity does not match.
            var knowledgeInvalid = !context.Seen
                || revision < context.Revision
                || _instanceReplaced
                || (designChanged && (_identity is null || !_identity.MatchesDesign(entry)));
            // The held identity is kept. The store is rewritten only when the key moved, for
            // example from the id-based key to the path after a first save.
            if (_identity is not null && !knowledgeInvalid)
            {
                if (!string.Equals(designKey, _identityDesignKey, StringComparison.Ordinal))
                    _identityStore.Set(designKey, _identity);
                _identityDesignKey = designKey;
                _identityDocumentId = documentId;
                return null;
            }

            var persisted = _identityStore.Get(designKey);
            // A path or document-id key is trusted as it stands. A name-only key must also match
            // the design's entry before it is reused.
            if (persisted is not null && (path is not null || documentId is not null || persisted.MatchesDesign(entry)))
            {
                _identity = persisted;
                _identityDesignKey = designKey;
                _identityDocumentId = documentId;
                return null;
            }

            // On failure the reason is returned and the held fields are left as they were.
            var (adopted, unavailable) = SolidCraftBodyIdentity.FromInspect(inspect);
            if (adopted is null)
                return unavailable;
            _identity = adopted;
            _identityDesignKey = designKey;
            _identityStore.Set(designKey, adopted);
            _identityDocumentId = documentId;
            return null;
        }

        /// <summary>
        /// The API's active document identity; null when the command fails or reports no id, after which it is
        /// not asked again on this connection.
        /// </summary>
        public async Task<string?> ReadDocumentIdAsync(CancellationToken ct)
        {
            if (_documentIdUnsupported)
                return null;
            try
            {
                var status = await _client.ExecuteAsync(caa.fqz.CNl(), new JsonObject(), ct).ConfigureAwait(false);
                // Only an object carrying a non-empty string id counts. Anything else falls
                // through and sets the latch.
                if (status.ValueKind == JsonValueKind.Object
                    && status.TryGetProperty(caa.fqz.CNM(), out var id)
                    && id.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(id.GetString()))
                    return id.GetString();
            }
            catch (SolidCraftCommandException ex)
            {
                _logger.LogDebug(caa.fqz.CNm(), _sessionId, ex.Message);
            }
            // The latch lasts for this connection. Exceptions other than
            // SolidCraftCommandException propagate without setting it.
            _documentIdUnsupported = true;
            return null;
        }

        // Fingerprints are cached by the export's content hash; the cache is cleared once it grows past 4096 entries.
        private ScFingerprint? FingerprintOf(byte[] bytes)
        {
            var key = SolidCraftDesignState.Sha256Hex(bytes);
            if (_fingerprints.TryGetValue(key, out var cached))
                return cached;
            // The whole cache is cleared on a miss once it holds more than 4096 entries, so it
            // never exceeds 4097.
            if (_fingerprints.Count > 4096)
                _fingerprints.Clear();
            return _fingerprints[key] = ScFingerprint.From3mf(bytes);
        }

        /// <summary>
        /// Writes identity metadata when the last reconcile and the redo state allow it; success is verified by
        /// a fresh inspect and yields the new revision.
        /// </summary>
        public async Task<long?> WriteIdentityAsync(CadDesignState state, JsonElement closing, CancellationToken ct)
        {
            // This needs the reconcile result from an earlier read. Without one, nothing is
            // written.
            if (_identity is null || _identityResult is null || !SolidCraftBodyIdentity.ShouldWrite(_identityResult, SolidCraftDesignState.ReadRedo(closing)))
                return null;
            try
            {
                await _client.ExecuteAsync(caa.fqz.CNP(), new JsonObject { [caa.fqz.aAu()] = caa.fqz.zD(), [caa.fqz.ajZ()] = _identity.ToMetadata() }, ct).ConfigureAwait(false);
                // This counts once the command returns, even if the verification below then fails.
                ++MetadataWrites;
                var verify = await _client.InspectAsync(ct).ConfigureAwait(false);
                var revision = SolidCraftDesignState.ReadRevision(verify);
                // The write must be the only change: one revision step, the same design, the same body names.
                if (revision == state.Revision + 1
                    && _identity.MatchesDesign(SolidCraftBodyIdentity.EntryOf(verify))
                    && SolidCraftDesignState.ReadInspectBodyNames(verify).SequenceEqual(SolidCraftDesignState.ReadInspectBodyNames(closing)))
                    return revision;
            }
            catch (SolidCraftCommandException ex)
            {
                // Only command failures are swallowed. Cancellation and other exceptions reach the
                // caller.
                _logger.LogWarning(caa.fqz.CNp(), _sessionId, caa.fqz.zD(), ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Clears the identity metadata in the design and forgets the persisted identity, so the next read
        /// rebuilds it.
        /// </summary>
        public async Task ResetIdentityAsync(CancellationToken ct)
        {
            // The store and fields are cleared only after the command succeeds. If it throws, the
            // held identity stays.
            await _client.ExecuteAsync(caa.fqz.CNo(), new JsonObject { [caa.fqz.aAu()] = caa.fqz.zD() }, ct).ConfigureAwait(false);
            if (_identityDesignKey is not null)
                _identityStore.Remove(_identityDesignKey);
            _identity = null;
            _identityDesignKey = null;
            _identityDocumentId = null;
        }
    }
}
