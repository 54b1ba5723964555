using System.Text.Json;

namespace dalnebex.Connect.Agents;

/// <summary>
/// The project's egress-consent document (<see cref="AgentStore.ConsentPath"/>): which backend
/// identities (backend id, transport, provider, model, region) the operator accepted sending
/// agent data to. A run is admitted only with a matching, unrevoked, unexpired entry; the
/// refusal codes start with <c>consent_</c>.
/// </summary>
public sealed class AgentEgressConsentService
{
    public const string SchemaV2 = "rv-agent-egress-consent/v2";

    public const string ConsentMissing = "consent_missing";
    public const string ConsentNotGranted = "consent_not_granted";
    public const string ConsentRevoked = "consent_revoked";
    public const string ConsentExpired = "consent_expired";
    public const string ConsentIdentityChanged = "consent_identity_changed";
    public const string ConsentSchedulerNotAllowed = "consent_scheduler_not_allowed";

    /// <summary>
    /// Validation rejects a document with more than 64 entries.
    /// </summary>
    private const int MaxEntries = 64;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AgentStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AgentEgressConsentService(AgentStore store) => _store = store;

    /// <summary>The stored document; null when none was saved (or it cannot be read).</summary>
    public async Task<AgentEgressConsent?> GetAsync(CancellationToken ct = default)
    {
        var path = _store.ConsentPath;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // The read does not take _gate; only writers are serialized, and only within this
            // instance.
            await using var stream = File.OpenRead(path);
            var consent = await JsonSerializer.DeserializeAsync<AgentEgressConsent>(stream, JsonOptions, ct).ConfigureAwait(false);
            // A document with another schema reads as absent, so admission then reports
            // consent_missing.
            return consent is not null && consent.Schema == SchemaV2 ? consent : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Validates and stores the document (atomically); <see cref="ArgumentException"/> when invalid.</summary>
    public async Task SaveAsync(AgentEgressConsent consent, CancellationToken ct = default)
    {
        Validate(consent);
        var path = _store.ConsentPath;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temporary name is fixed. The move with overwrite replaces the document in one
            // step after a complete write.
            var temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(consent, JsonOptions), ct).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Throws <see cref="AgentAdmissionException"/> (code <c>consent_*</c>) unless a valid entry
    /// for exactly this backend identity exists. With <paramref name="skipPerRun"/> (a backend
    /// verification rather than an agent run) the scheduler flag is not required.
    /// </summary>
    public async Task EnsureAdmittedAsync(
        AgentDefinition definition,
        AgentBackendSnapshot backend,
        bool skipPerRun,
        CancellationToken ct = default)
    {
        var consent = await GetAsync(ct).ConfigureAwait(false);
        if (consent is null)
        {
            throw new AgentAdmissionException(ConsentMissing, backend.BackendId, backend);
        }

        // The order of checks fixes the code: no entry for the id gives not_granted, then
        // identity_changed, revoked and expired. Each check looks only at the entries that passed
        // the one before.
        var candidates = consent.Entries
            .Where(entry => string.Equals(entry.BackendId, backend.BackendId, StringComparison.Ordinal))
            .ToList();
        if (candidates.Count == 0)
        {
            throw new AgentAdmissionException(ConsentNotGranted, backend.BackendId, backend);
        }

        var matching = candidates.Where(entry => Matches(entry, backend)).ToList();
        if (matching.Count == 0)
        {
            throw new AgentAdmissionException(ConsentIdentityChanged, backend.BackendId, backend);
        }

        var now = DateTimeOffset.UtcNow;
        var active = matching.Where(static entry => !entry.Revoked).ToList();
        if (active.Count == 0)
        {
            throw new AgentAdmissionException(ConsentRevoked, backend.BackendId, backend);
        }

        // No expiry means no time limit. An expiry equal to now already counts as expired.
        var current = active.Where(entry => entry.ExpiresAt is null || entry.ExpiresAt > now).ToList();
        if (current.Count == 0)
        {
            throw new AgentAdmissionException(ConsentExpired, backend.BackendId, backend);
        }

        // Runs queued for the agent (not a one-off verification) need the scheduler flag
        // unless the agent is triggered by hand.
        if (!skipPerRun
            && !string.Equals(definition.Trigger.Type, AgentTriggerTypes.Manual, StringComparison.Ordinal)
            && !current.Any(static entry => entry.SchedulerAllowed))
        {
            throw new AgentAdmissionException(ConsentSchedulerNotAllowed, backend.BackendId, backend);
        }
    }

    internal static void Validate(AgentEgressConsent consent)
    {
        if (consent is null)
        {
            throw new ArgumentException("consent document required");
        }

        if (consent.Schema != SchemaV2)
        {
            throw new ArgumentException($"schema must be {SchemaV2}");
        }

        if (consent.Entries is null || consent.Entries.Count > MaxEntries)
        {
            throw new ArgumentException($"entries must be a list of at most {MaxEntries}");
        }

        foreach (var entry in consent.Entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.BackendId) || string.IsNullOrWhiteSpace(entry.Transport))
            {
                throw new ArgumentException("every entry needs backendId and transport");
            }

            if (entry.DataClasses is null || entry.DataClasses.Count == 0 || entry.DataClasses.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("every entry needs at least one data class: " + entry.BackendId);
            }

            if (string.IsNullOrWhiteSpace(entry.Retention))
            {
                throw new ArgumentException("every entry needs a retention statement: " + entry.BackendId);
            }

            // An expiry equal to acceptedAt is rejected, as well as an earlier one.
            if (entry.ExpiresAt is { } expires && expires <= entry.AcceptedAt)
            {
                throw new ArgumentException("expiresAt must be after acceptedAt: " + entry.BackendId);
            }
        }
    }

    /// <summary>
    /// Transport must match exactly. An unset provider, model or region in the entry accepts any
    /// value, including null.
    /// </summary>
    private static bool Matches(AgentEgressConsentEntry entry, AgentBackendSnapshot backend) =>
        string.Equals(entry.Transport, backend.Transport, StringComparison.Ordinal)
        && SameOrUnset(entry.ModelProvider, backend.ModelProvider)
        && SameOrUnset(entry.Model, backend.Model)
        && SameOrUnset(entry.Region, backend.Region);

    private static bool SameOrUnset(string? accepted, string? actual) =>
        accepted is null || string.Equals(accepted, actual, StringComparison.Ordinal);
}
