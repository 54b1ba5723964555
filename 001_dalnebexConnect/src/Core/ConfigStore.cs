using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Core;

/// <summary>
/// Manages loading, saving, and change notification for the application configuration.
/// Uses a semaphore to guarantee thread-safety for all async operations.
/// </summary>
public sealed partial class ConfigStore
{
    /// <summary>File name for the configuration JSON file (legacy pre-project engine).</summary>
    public const string ConfigFileName = "connect-config.json";

    internal const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Used both as the general cycle floor in ClampUpdateCycles and as the retired default
    /// MigrateCycles looks for.
    /// </summary>
    private const int MinUpdateCycleMs = 10;

    private readonly string _configPath;
    private readonly ILogger<ConfigStore> _logger;
    private readonly LicenseService? _licenseService;
    private readonly InterfaceAllowList _allowList;
    // Project store (Core\ProjectConnectStore.cs); null = legacy engine.
    private readonly ProjectConnectStore? _project;
    // env vars, injectable so the environment layer is testable.
    private readonly Func<string, string?> _environment;
    private long _revision;                       // loader revision, see Revision
    // Immutable safe view of the committed config, published under `_sem`.
    private ConfigSnapshot? _committed;

    /// <summary>Loader revision, bumped on every committed change.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    /// <summary>The live configuration.</summary>
    public ConnectConfig Config => _config;

    /// <summary>
    /// Lock-free read of the last publication; null until the first lock window has ended.
    /// </summary>
    internal ConfigSnapshot? Committed => System.Threading.Volatile.Read(ref _committed);
    // The single-lock snapshot read: safe fields and the revision/instance
    // token come from one lock window. Acquires `_sem`; async callers only.
    internal Task<ConfigSnapshot> SnapshotAsync(CancellationToken ct = default) =>
        WithLockAsync("Configuration read", () =>
        {
            var snapshot = ConfigSnapshot.Capture(_config, Revision, _committed, SecretBlockReason);
            // Written inside the lock, so the snapshot returned here is also the published one
            // when the window closes, unless PublishCommittedLocked recaptures it.
            System.Threading.Volatile.Write(ref _committed, snapshot);
            return Task.FromResult(snapshot);
        }, ct);

    // Re-captures the publication under `_sem` after every lock window, so the
    // value published at release always equals `_config` at release.
    // Idempotent when the revision and the config instance are unchanged.
    private void PublishCommittedLocked()
    {
        var snapshot = _committed;
        var revision = Revision;
        // Both the revision and the root instance must match to skip. A window that replaced
        // _config or bumped Revision gets a fresh capture.
        if (snapshot != null && snapshot.Revision == revision && ReferenceEquals(snapshot.Root, _config))
        {
            return;
        }

        try
        {
            System.Threading.Volatile.Write(ref _committed,
                ConfigSnapshot.Capture(_config, revision, snapshot, SecretBlockReason));
        }
        catch (Exception ex)
        {
            // A failed capture keeps the previous publication, so Committed lags the live config
            // until a later window captures successfully.
            _logger.LogError(ex, "Failed to publish the committed config snapshot; last values kept.");
        }
    }

    /// <summary>
    /// Raised after a committed configuration change, outside the config lock.
    /// </summary>
    public event Action? ConfigChanged;
    public event Action? SecuritySettingsChanged;
    public event Action? SettingsChanged;

    // Guards `_config` itself (its reference identity too). Every writer *and
    // reader* takes it; the disk write stays inside the lock by design. Kept
    // on SemaphoreSlim rather than Lock so the acquisition timeouts stay
    // expressible.
    private readonly SemaphoreSlim _sem = new(1, 1);
    private ConnectConfig _config = new();
    // Resolved secret material (Core\ProjectSecrets.cs), guarded by `_sem`
    // like `_config`. Empty until a project binds (legacy engine).
    private SecretResolution _secrets = SecretResolution.Empty;

    /// <summary>
    /// Identity of this store instance. Published as the fallback reload token
    /// for hosts without a loader revision, so it is born fresh: an event from
    /// any other instance can never match.
    /// </summary>
    public string Instance { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Replaced wholesale by DetectProfileNameCollisions and never mutated, so a reader keeps a
    /// stable list.
    /// </summary>
    private IReadOnlyList<ProfileNameCollision> _nameCollisions = [];

    /// <summary>
    /// The last snapshot of the profile files per reference: length, write
    /// time and content hash. Guarded by <c>_sem</c>; compared against a fresh
    /// snapshot to detect changes made outside this host.
    /// </summary>
    private Dictionary<string, ProfileStamp> _profileSnapshot = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Length -1 with a random hash marks a file that could not be read; see SnapshotProfileFiles.
    /// </summary>
    private readonly record struct ProfileStamp(long Length, long TicksUtc, string Hash);

    /// <summary>
    /// Creates the store.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="configPath">Path to the configuration file. Defaults to the platform-specific config directory.</param>
    public ConfigStore(ILogger<ConfigStore> logger, string? configPath = null, LicenseService? licenseService = null,
        InterfaceAllowList? allowList = null, ProjectConnectStore? projectStore = null,
        Func<string, string?>? environment = null, ActiveDocumentLease? documentLease = null)
    {
        _logger = logger;
        // Tests and standalone store hosts get a tracking-off pair; production
        // shares the host-lifetime pair from ActiveDocumentTracker.
        DocumentLease = documentLease ?? new(null, null);
        _configPath = configPath ?? Path.Combine(
            PlatformPaths.ResolveConfigDirectory(),
            ConfigFileName);
        _licenseService = licenseService;
        // Without an allow-list every interface type is admitted.
        _allowList = allowList ?? InterfaceAllowList.Unrestricted;
        _project = projectStore;
        // Defaults to the process environment.
        _environment = environment ?? Environment.GetEnvironmentVariable;
    }

    /// <summary>
    /// The lease pair shared by every document-scoped caller (Core\ActiveDocumentTracker.cs).
    /// </summary>
    public ActiveDocumentLease DocumentLease { get; }

    /// <summary>
    /// True when a project store is bound (Core\ProjectConnectStore.cs);
    /// false in the legacy engine.
    /// </summary>
    public bool IsProjectScoped => _project != null;

    /// <summary>
    /// Last successfully adopted project manifest, or null when no project is
    /// bound (Core\ProjectManifest.cs).
    /// </summary>
    public ProjectManifest? Manifest => _project?.Manifest;

    /// <summary>
    /// Folder of the bound project, or null in the legacy engine.
    /// </summary>
    public string? ProjectRoot => _project?.ProjectRoot;

    /// <summary>
    /// Failures of the current resolution: each names its field path and the
    /// reference, never secret material (Core\ProjectSecrets.cs).
    /// </summary>
    public IReadOnlyList<SecretResolutionFailure> SecretFailures => _secrets.Failures;

    /// <summary>
    /// The error-level secret failure governing an interface, or null when the
    /// interface connects normally.
    /// </summary>
    public string? SecretBlockReason(string interfaceId) => _secrets.BlockReason(interfaceId);

    /// <summary>
    /// Shadow copy of the resolved credentials keyed by interface id.
    /// </summary>
    public IReadOnlyDictionary<string, string?> SecretShadow => _secrets.Shadow;

    /// <summary>
    /// Loads the configuration from disk, or creates a default config if the file doesn't exist.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        await WithLockAsync("Configuration load", async () =>
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = await File.ReadAllTextAsync(_configPath, ct);
                    // Replace, not Merge: with Merge, an undeclared -- or a null --
                    // collection property keeps the compiled default instance and
                    // upserts JSON entries into IT, so the compiled default is
                    // mutated by deserialize and shared across every interface
                    // that took it.
                    _config = JsonConvert
                        .DeserializeObject<ConnectConfig>(json, new JsonSerializerSettings
                        {
                            ObjectCreationHandling = ObjectCreationHandling.Replace
                        })
                        ?? new ConnectConfig();
                    // Origins are canonicalized before migration, so later steps and the next save
                    // see normalized, deduplicated lists.
                    NormalizeBridgeOrigins(_config);
                    // A file without the viewer section gets a default object, so later code can
                    // treat it as non-null.
                    _config.ViewerService ??= new ViewerServiceConfig();

                    // Migrate runs on the legacy lists first. AdoptProjectFiles may then replace
                    // profiles and live lists from project files, and the mirror-id pass repeats
                    // for rules read from those files. Clamping comes last so it covers whatever
                    // ended up live.
                    var migrated = Migrate(_config);
                    migrated |= AdoptProjectFiles();
                    migrated |= MigrateMirrorIds(_config);
                    ClampUpdateCycles(_config);
                    // The signal preflight only logs here; an over-limit configuration still loads
                    // unchanged.
                    var signalPreflight = EnforceSignalLimit(_config);
                    if (!signalPreflight.IsAllowed)
                    {
                        _logger.LogWarning(
                            "Configured enabled admission signals {Requested} exceed the effective license limit {Limit}; existing interfaces remain during signal-unbounded Freeze, and an unrestricted value-change cap is already active.",
                            signalPreflight.RequestedSignals,
                            signalPreflight.Limit);
                    }

                    _logger.LogInformation("Configuration loaded from {Path}: {Count} interface(s)", _configPath, _config.Interfaces.Count);

                    if (migrated)
                    {
                        // An IO or access failure while persisting is logged inside
                        // PersistMigrationAsync, and the load still completes.
                        await PersistMigrationAsync(ct);
                    }
                }
                else
                {
                    _config = new()
                    {
                        SchemaVersion = CurrentSchemaVersion,
                        // The fresh config carries the current revision so an
                        // existing default profile stays reusable after the
                        // first save.
                        ConfigRevision = 1
                    };
                    _logger.LogInformation("No configuration file found at {Path}, creating default configuration", _configPath);

                    // Without a legacy file, bound project files can still be adopted, and a
                    // materialized migration is persisted right away.
                    if (AdoptProjectFiles())
                    {
                        await PersistMigrationAsync(ct);
                    }
                }
            }
            catch (JsonException ex)
            {
                // Only a parse failure falls back to defaults. IO errors from the read propagate
                // and skip the revision bump below.
                _logger.LogError(ex, "Failed to parse configuration from {Path}, using defaults", _configPath);
                _config = new();
            }

            // Every completed load bumps the revision, the parse-failure path included, so earlier
            // stamps and preconditions stop matching.
            BumpRevisionLocked();
        }, ct);
    }

    // === Project store (Core\ProjectConnectStore.cs) ===

    // Returns true when it materialized a legacy config state into the project
    // or the rescan changed what must be persisted.
    private bool AdoptProjectFiles()
    {
        if (_project == null)
        {
            return false;
        }

        // Legacy inline states first: a migration writes files that the
        // following directory scan must see.
        var migrated = MigrateInlineProfiles(_config.Profiles);

        // The project directory is authoritative for profiles.
        return migrated | RescanProfileFiles();
    }

    /// <summary>
    /// Re-reads every profile file of the bound project, rebinds the active
    /// profile and re-resolves the machine-local credentials. Must be called
    /// under the config lock.
    /// </summary>
    private bool RescanProfileFiles()
    {
        if (_project == null)
        {
            return false;
        }

        var profiles = new List<ConnectProfile>();
        // Profiles come only from the project files, and one that ReadProfile returns null for is
        // dropped, so the list can shrink on a rescan.
        foreach (var reference in _project.DiscoverProfileRefs())
        {
            var profile = _project.ReadProfile(reference);
            if (profile != null)
            {
                profiles.Add(profile);
            }
        }

        _config.Profiles = profiles;
        var performanceChanged = MigratePerformance(_config);
        // Collisions are recomputed from the fresh list on every rescan.
        DetectProfileNameCollisions(profiles);

        // Active = the recorded reference if it still resolves, else the
        // recorded name.
        var active = FindActiveProfile();
        if (active != null)
        {
            // The live lists become the active profile's own list instances, not copies.
            _config.Interfaces = active.Interfaces;
            _config.Mirrors = active.Mirrors;
            _config.Mappings = active.Mappings;
            _config.ActiveProfileRef = active.Ref;
            _config.ActiveProfile = active.Name;
        }
        else if (_config.ActiveProfile != null || _config.ActiveProfileRef != null)
        {
            // Recorded but no file carries it — keep the live config.
            _logger.LogWarning(
                "Active profile '{Name}' ({Ref}) not found in the project; keeping the live configuration",
                _config.ActiveProfile ?? "(unnamed)", _config.ActiveProfileRef ?? "(no reference)");
        }

        // Secrets resolve after the active lists are bound, so the resolution covers the
        // interfaces now live.
        ResolveSecrets();
        // Rules in a profile file that carry no id get one now and rewrite on
        // the next save.
        return MigrateMirrorIds(_config) | performanceChanged;
    }

    // Recorded reference first (project store), then the recorded name.
    private ConnectProfile? FindActiveProfile()
    {
        // With a project store a recorded reference is final: if it no longer resolves the result
        // is null, with no fallback to the name.
        if (_project != null && !string.IsNullOrWhiteSpace(_config.ActiveProfileRef))
        {
            return FindProfileByRef(_config.ActiveProfileRef);
        }
        // The ambiguity refusal applies only with a project store; the legacy engine takes the
        // first name match.
        if (_project != null && ProfilesNamed(_config.ActiveProfile).Count > 1)
        {
            // Resolving an ambiguous name would pick one of the files,
            // possibly the wrong one.
            _logger.LogError(
                "Cannot resolve the active profile '{Name}' by name: several profiles share that name; keeping the live configuration",
                _config.ActiveProfile);
            return null;
        }
        return FindProfile(_config.ActiveProfile);
    }

    /// <summary>
    /// Same-profile check: by reference when both sides carry one (project
    /// store), otherwise by name.
    /// </summary>
    private bool IsActiveProfile(ConnectProfile profile)
    {
        // References are compared only with a project store and a reference on both sides.
        // Otherwise names compare case-insensitively, so two profiles sharing a name both count as
        // active.
        if (_project != null
            && !string.IsNullOrWhiteSpace(_config.ActiveProfileRef)
            && !string.IsNullOrWhiteSpace(profile.Ref))
        {
            return string.Equals(ProjectManifest.NormalizeModelPath(_config.ActiveProfileRef),
                ProjectManifest.NormalizeModelPath(profile.Ref), StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(_config.ActiveProfile, profile.Name, StringComparison.OrdinalIgnoreCase);
    }

    // Exact name match; more than one → the caller MUST refuse.
    private List<ConnectProfile> ProfilesNamed(string? name)
    {
        // A blank or null name matches nothing rather than every blank-named profile.
        return string.IsNullOrWhiteSpace(name)
            ? new List<ConnectProfile>()
            : _config.Profiles.Where(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Names shared by two or more present profiles. Write paths by name must
    /// refuse a name reported here, never write into a colliding one.
    /// </summary>
    public IReadOnlyList<ProfileNameCollision> ProfileNameCollisions => _nameCollisions;

    private void DetectProfileNameCollisions(IReadOnlyList<ConnectProfile> profiles)
    {
        // Blank names cannot be disambiguated by name; this condition
        // concerns exact non-blank names only.
        var groups = profiles.Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .GroupBy(p => p.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => new ProfileNameCollision(g.Key, g.Select(p => p.Ref ?? "(in project)").ToList())).ToList();
        // Replaced on every call, so a rename clears its collision at the next rescan.
        _nameCollisions = groups;
        foreach (var group in groups)
        {
            _logger.LogWarning(
                "{Count} profiles carry the name '{Name}' (references: {References}); stateless name writes for this profile are refused until renamed",
                group.References.Count, group.Name, string.Join(", ", group.References));
        }
    }


    // Secrets resolve on every disk read into the held resolution (credentials
    // in memory only, never persisted). Failures are collected, never thrown.
    // Runs under the config lock, so `_secrets` is safe.
    private void ResolveSecrets()
    {
        if (_project == null)
        {
            return;
        }
        // The fresh resolution is merged with the previous one. Failures are logged from the fresh
        // one only, so each rescan logs a credential that still fails.
        var previous = _secrets;
        var resolution = ProjectSecrets.Resolve([_config], _project.ReadSecrets(), _environment);
        _secrets = ProjectSecrets.CarryForward([_config], previous, resolution);
        foreach (var failure in resolution.Failures)
        {
            _logger.LogError(
                "Could not resolve a credential for {Field} (source: {Reference}): {Reason}. The affected interface is blocked until the credential resolves; other interfaces are unaffected.",
                failure.FieldPath, failure.Reference, failure.Reason);
        }
    }

    /// <summary>
    /// Moves legacy inline profiles into project profile files and records
    /// pending bindings for the profiles' models (Core\ProjectConnectStore.cs).
    /// True when a write occurred; the caller must rescan. An I/O failure keeps
    /// the legacy configuration path running unchanged.
    /// </summary>
    private bool MigrateInlineProfiles(List<ConnectProfile> inline)
    {
        if (_project == null)
        {
            return false;
        }
        // Pending bindings are read first; with no inline profiles the only work left is the
        // handoff cleanup.
        var pending = ReadPendingBindings();
        if (inline.Count == 0)
        {
            ClearHandoffWhenManifestCarriesIt(pending);
            return false;
        }

        try
        {
            // Once, pristine (never an overwrite).
            KeepPreMigrationBackup();

            // Pending bindings are kept, and the first binding per model wins (case-insensitive),
            // so a rerun adds no duplicates.
            var bindings = new List<ProjectConnectStore.MigrationBinding>(pending);
            foreach (var profile in inline)
            {
                // A profile that already carries a reference keeps it; only reference-less ones
                // get a minted default.
                profile.Ref ??= MintProfileReference(profile.Name);
                _project.WriteProfile(profile);
                if (!string.IsNullOrWhiteSpace(profile.Model)
                    && !bindings.Any(b => string.Equals(b.Model, profile.Model, StringComparison.OrdinalIgnoreCase)))
                {
                    bindings.Add(new(profile.Model, profile.Ref, profile.Name));
                }
            }
            if (bindings.Count > 0)
            {
                _project.WriteMigrationBindings(bindings);
            }
            _logger.LogInformation(
                "Migrated {Profiles} legacy profile(s) to project files; {Bindings} pending binding(s) recorded for activation. "
                + "The host's settings-scoped state and the pre-migration backup stay legacy on disk (INT-1 sentinel rule).",
                inline.Count, bindings.Count);
            // True makes AdoptProjectFiles rescan, which reads back the files just written.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are absorbed; any other exception leaves the method.
            _logger.LogWarning(ex,
                "Could not migrate legacy profiles to the project store; the legacy configuration path stays active until the next startup.");
            return false;
        }
    }

    private IReadOnlyList<ProjectConnectStore.MigrationBinding> ReadPendingBindings() =>
        _project?.ReadMigrationBindings() ?? [];

    // Removes the host-local handoff entries once the manifest carries every
    // one of them with the same reference. A failed manifest read keeps the
    // record.
    private void ClearHandoffWhenManifestCarriesIt(IReadOnlyList<ProjectConnectStore.MigrationBinding> pending)
    {
        if (_project == null || pending.Count == 0)
        {
            return;
        }
        var manifest = _project.Manifest;
        if (manifest == null)
        {
            return;
        }

        // All or nothing: every pending binding must be carried under the same normalized
        // reference, case-insensitively. One missing or different entry keeps the whole record.
        var allCarried = pending.All(binding =>
        {
            var manifestRef = manifest.FindConnectRef(binding.Model);
            return manifestRef != null && string.Equals(
                ProjectManifest.NormalizeModelPath(manifestRef),
                ProjectManifest.NormalizeModelPath(binding.ConnectRef), StringComparison.OrdinalIgnoreCase);
        });
        if (!allCarried)
        {
            return;
        }
        _project.ClearMigrationBindings();
        _logger.LogInformation(
            "{Count} host-local binding(s) are carried by the project manifest; the redundant connect-migration.json was cleared",
            pending.Count);
    }

    // Once-only safety net: written before the first migration, never
    // replaced afterwards.
    internal const string PreMigrationBackupName = "connect-config.pre-718.bak";

    private void KeepPreMigrationBackup()
    {
        if (!File.Exists(_configPath))
        {
            return; // nothing legacy to preserve
        }
        var backupPath = Path.Combine(Path.GetDirectoryName(_configPath)!, PreMigrationBackupName);
        // This check plus File.Copy without overwrite keeps the first backup; later migrations
        // never replace it.
        if (!File.Exists(backupPath))
        {
            File.Copy(_configPath, backupPath);
        }
    }

    private ConnectProfile? FindProfile(string? name)
    {
        return string.IsNullOrWhiteSpace(name)
            ? null
            : _config.Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Profiles sharing one display name, with their references.</summary>
    public sealed record ProfileNameCollision(string Name, IReadOnlyList<string> References);

    // The document last reported as opened; a reference minted while it is
    // current is handed back to that document (RememberDocumentAndTakeCreated).
    private sealed record DocumentContext(string Key, string? Folder);

    private DocumentContext? _documentContext;
    private string? _createdReference;        // taken on read; see RememberDocumentAndTakeCreated
    private string? _createdForKey;

    // Default registry reference for a profile name, placed in the current
    // document's folder when a document context exists.
    private string MintProfileReference(string name)
    {
        // The context is read once, so the folder and the recorded key come from the same
        // document.
        var context = _documentContext;
        var reference = _project!.DefaultReferenceFor(name, context?.Folder);
        // Without a document context nothing is recorded for hand-back. A second mint before the
        // first is taken replaces the recorded reference.
        if (context != null)
        {
            _createdReference = reference;
            _createdForKey = context.Key;
            _logger.LogInformation(
                "Recording binding for profile '{Name}' under /DalnebexProfiles/{Reference}",
                name, reference);
        }
        return reference;
    }

    /// <summary>
    /// Main save path: writes under the lock and raises one
    /// <see cref="ConfigChanged"/> after the lock is released. The write bumps
    /// <c>Revision</c>.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        await WithLockAsync("Configuration save", async () =>
        {
            await WriteToDiskAsync(ct);
        }, ct);
        // Raised only after a successful write and after the lock is released; a failed write
        // throws before this line.
        ConfigChanged?.Invoke();
    }

    /// <summary>
    /// Atomic read-modify-write under an exclusive lock. No await point between
    /// load, updater, and write — this prevents lost updates from concurrent
    /// MCP tool calls.
    /// </summary>
    public async Task UpdateAsync(Action<ConnectConfig> updater, CancellationToken ct = default)
    {
        _ = await UpdateIfAsync(updater, null, ct);
    }

    // Null precondition always holds; otherwise instance (when given) and
    // revision (when given) must match the store's current values.
    private bool PreconditionHolds(ConfigPrecondition? precondition)
    {
        if (precondition == null)
        {
            return true;
        }

        // Each part is optional. For example, Instance null with Revision 7 holds exactly when the
        // store is at revision 7. Instance set with Revision null checks only the instance,
        // ordinally.
        if (precondition.Instance != null
            && !string.Equals(precondition.Instance, Instance, StringComparison.Ordinal))
        {
            return false;
        }

        return !precondition.Revision.HasValue || precondition.Revision.Value == Revision;
    }

    /// <summary>
    /// CAS form of the pair: <c>precondition</c> is evaluated under
    /// <c>_sem</c>, the same window as the updater, so no accepted write can
    /// interleave between a caller's validation and its commit. A mismatching
    /// precondition returns a non-matching stamp without mutating, writing,
    /// or raising.
    /// </summary>
    public async Task<ConfigStamp> UpdateIfAsync(
        Action<ConnectConfig> updater,
        ConfigPrecondition? precondition,
        CancellationToken ct = default)
    {
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            if (!PreconditionHolds(precondition))
            {
                // A mismatch reports the current stamp with Matched false and touches nothing; the
                // event below is skipped.
                return new ConfigStamp(false, Revision, Instance);
            }

            // A deep copy, because the updater may mutate interface items in place.
            // PreserveOmittedCredentials needs their pre-update values; the rollback capture
            // serves the restore.
            var originalInterfaces = SnapshotInterfaces(_config.Interfaces);
            var rollback = ConfigRollback.Capture(_config);
            var originalSecrets = _secrets;
            try
            {
                updater(_config);
                // Clamping and credential preservation precede ResolveSecrets, so both the
                // resolution and the file reflect the final interface values.
                ClampUpdateCycles(_config);
                ProjectSecrets.PreserveOmittedCredentials(_config.Interfaces, originalInterfaces);
                ResolveSecrets();
                await WriteToDiskAsync(ct);
                return new ConfigStamp(true, Revision, Instance);
            }
            catch
            {
                // Config and secrets are restored before rethrowing, so a failed update leaves no
                // partial change in memory, and no event is raised.
                RollBackLocked(rollback, originalSecrets);
                throw;
            }
        }, ct);
        if (outcome.Matched)
        {
            ConfigChanged?.Invoke();
        }
        return outcome;
    }

    /// <summary>
    /// Atomic conditional read-modify-write for callers whose updater must
    /// validate BEFORE mutating: returns true and writes only when the updater
    /// reports a change. Evaluates the updater once.
    /// </summary>
    public async Task<bool> TryUpdateAsync(Func<ConnectConfig, bool> updater, CancellationToken ct = default)
    {
        return (await TryUpdateIfAsync(updater, null, ct)).Item2;
    }

    /// <summary>
    /// The conditional pair of <c>UpdateIfAsync</c>: the precondition leads
    /// the critical section, before the updater is even invoked.
    /// </summary>
    public async Task<(ConfigStamp Stamp, bool Changed)> TryUpdateIfAsync(
        Func<ConnectConfig, bool> updater,
        ConfigPrecondition? precondition,
        CancellationToken ct = default)
    {
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            if (!PreconditionHolds(precondition))
            {
                return (new ConfigStamp(false, Revision, Instance), false);
            }

            // Omitted credentials resurrect from the pre-update material below.
            var originalInterfaces = SnapshotInterfaces(_config.Interfaces);
            var rollback = ConfigRollback.Capture(_config);
            var originalSecrets = _secrets;
            try
            {
                // A false return skips clamping, the write and the revision bump. Nothing is
                // rolled back on this path, so the updater must decide before mutating.
                if (!updater(_config))
                {
                    // Matched but unchanged: the stamp carries the current revision and no event
                    // follows.
                    return (new ConfigStamp(true, Revision, Instance), false);
                }

                ClampUpdateCycles(_config);
                ProjectSecrets.PreserveOmittedCredentials(_config.Interfaces, originalInterfaces);
                ResolveSecrets();
                await WriteToDiskAsync(ct);
                return (new ConfigStamp(true, Revision, Instance), true);
            }
            catch
            {
                RollBackLocked(rollback, originalSecrets);
                throw;
            }
        }, ct);
        if (outcome.Item2)
        {
            ConfigChanged?.Invoke();
        }

        return outcome;
    }

    /// <summary>
    /// The candidate's list fields replace the config's wholesale. The
    /// revision checks, the commit, and the caller's hooks share one
    /// <c>_sem</c> window.
    /// </summary>
    public async Task<ConfigReplaceOutcome> ReplaceAsync(
        ConnectConfig candidate,
        string? expectedRenameRevision,
        Action? beforePublish = null,
        Func<Task>? quiesce = null,
        Func<Task>? resume = null,
        CancellationToken ct = default,
        Action<long, string>? committed = null,
        ConfigPrecondition? precondition = null)
    {
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            if (!PreconditionHolds(precondition))
            {
                // Report the current store stamp to the caller.
                committed?.Invoke(Revision, Instance);
                return ConfigReplaceOutcome.StoreRevisionMismatch;
            }

            // Checked after the store precondition and, unlike it, without calling committed. A
            // null expected value skips this check.
            if (expectedRenameRevision != null &&
                !string.Equals(WriteGateStats.RenameRevision(_config), expectedRenameRevision, StringComparison.OrdinalIgnoreCase))
            {
                return ConfigReplaceOutcome.RevisionMismatch;
            }

            // Lifecycle mutations are safe only with the transport/interface set
            // quiesced.
            if (quiesce != null)
            {
                await quiesce();
            }

            // committed receives the revision the write just bumped.
            await CommitListsLockedAsync(candidate, resume, ct);
            committed?.Invoke(Revision, Instance);
            if (beforePublish == null)
            {
                return ConfigReplaceOutcome.Committed;
            }

            // beforePublish runs after the lists are on disk. Its failure cannot undo the write,
            // so it is reported as FailedAfterPersist.
            try
            {
                beforePublish();
                return ConfigReplaceOutcome.Committed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The replace was committed but the post-commit orchestration failed");
                return ConfigReplaceOutcome.FailedAfterPersist;
            }
        }, ct);
        // Raised for Committed and FailedAfterPersist alike, since both wrote to disk; an
        // exception from the commit skips it.
        if (outcome is not (ConfigReplaceOutcome.RevisionMismatch or ConfigReplaceOutcome.StoreRevisionMismatch))
        {
            ConfigChanged?.Invoke();
        }

        return outcome;
    }

    // Write the candidate lists under the already-held lock; a failure
    // restores every captured list and name, then resumes the transports.
    private async Task CommitListsLockedAsync(
        ConnectConfig candidate,
        Func<Task>? resume,
        CancellationToken ct)
    {
        var originalInterfaces = _config.Interfaces;
        var originalMappings = _config.Mappings;
        var originalMirrors = _config.Mirrors;
        // A copy, because WriteBackLiveSet inside the write can add a materialized profile to
        // _config.Profiles; restoring the copy removes it again.
        var originalProfiles = new List<ConnectProfile>(_config.Profiles);
        var originalActiveName = _config.ActiveProfile;
        var originalActiveRef = _config.ActiveProfileRef;

        // Captured so a failed write restores the active profile's lists too:
        // the write copies the live set into the active profile.
        var originalActive = FindActiveProfile();
        // The active profile's own list references are kept because WriteBackLiveSet points them
        // at the candidate lists during the write. The default leaves all three null when no
        // profile resolves.
        var (originalActiveInterfaces, originalActiveMirrors, originalActiveMappings) = originalActive is null
            ? default
            : (originalActive.Interfaces, originalActive.Mirrors, originalActive.Mappings);

        var originalSecrets = _secrets;
        try
        {
            _config.Interfaces = candidate.Interfaces;
            _config.Mappings = candidate.Mappings;
            _config.Mirrors = candidate.Mirrors;
            ClampUpdateCycles(_config);
            ResolveSecrets();
            await WriteToDiskAsync(ct);
        }
        catch
        {
            _config.Interfaces = originalInterfaces;
            _config.Mappings = originalMappings;
            _config.Mirrors = originalMirrors;
            _config.Profiles = originalProfiles;
            _config.ActiveProfile = originalActiveName;
            _config.ActiveProfileRef = originalActiveRef;
            if (originalActive is not null)
            {
                (originalActive.Interfaces, originalActive.Mirrors, originalActive.Mappings) =
                    (originalActiveInterfaces, originalActiveMirrors, originalActiveMappings);
            }

            _secrets = originalSecrets;
            InvalidateAfterRestoreLocked();
            // Resume runs only on this failure path. Its own failure is logged, so the caller
            // still sees the original exception.
            if (resume != null)
            {
                try
                {
                    await resume();
                }
                catch (Exception resumeEx)
                {
                    _logger.LogError(resumeEx, "Failed to resume transports after a restored replace failure");
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Applies a draft change-set and returns its outcome in one <c>_sem</c>
    /// window. <paramref name="plan"/> inspects the private draft and returns
    /// outright errors; a changed draft then passes
    /// <paramref name="validation"/> (with the signal and allow-list
    /// preflights) before its lists are committed. Any rejection reverts the
    /// draft without writing.
    /// </summary>
    public async Task<ConfigApplyResult> ApplyAsync(
        long? expectedRevision,
        Func<ConfigDraft, IReadOnlyList<string>> plan,
        ConfigValidationProfile validation,
        string? expectedInstance = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(validation);
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            // A null expected instance or revision skips that check; the instance compares
            // ordinally.
            if ((expectedInstance != null &&
                    !string.Equals(expectedInstance, Instance, StringComparison.Ordinal)) ||
                (expectedRevision is long revision && revision != Revision))
            {
                return new ConfigApplyResult(ConfigApplyOutcome.RevisionMismatch,
                    Revision, Instance, []);
            }

            var draft = new ConfigDraft(_config);
            var originalSecrets = _secrets;
            try
            {
                // Outright errors end the batch here, before any validation
                // or lifecycle work.
                var errors = new List<string>(plan(draft));
                if (errors.Count > 0)
                {
                    // Invalidation runs only when RevertInPlace reports that it changed something
                    // back.
                    if (draft.RevertInPlace())
                    {
                        InvalidateAfterRestoreLocked();
                    }

                    return new ConfigApplyResult(ConfigApplyOutcome.Rejected,
                        Revision, Instance, errors);
                }

                var before = draft.ToBefore();
                // Omitted credentials are restored from the pre-image before Settle and before the
                // change test.
                ProjectSecrets.PreserveOmittedCredentials(
                    draft.TouchedInterfaces.ToList(), before.Interfaces);
                draft.Settle();
                // An unchanged draft writes nothing, bumps nothing and raises no event.
                if (!draft.Changed)
                {
                    return new ConfigApplyResult(ConfigApplyOutcome.Unchanged,
                        Revision, Instance, []);
                }

                var candidate = draft.ToCandidate();
                errors.AddRange(validation.Validate(new(
                    draft, candidate, before, EnforceSignalLimit,
                    EnforceInterfaceAllowList)));
                if (errors.Count > 0)
                {
                    if (draft.RevertInPlace())
                    {
                        InvalidateAfterRestoreLocked();
                    }

                    return new ConfigApplyResult(ConfigApplyOutcome.Rejected,
                        Revision, Instance, errors);
                }

                // No resume callback, since this path quiesces nothing.
                await CommitListsLockedAsync(candidate, resume: null, ct);
                return new ConfigApplyResult(ConfigApplyOutcome.Committed,
                    Revision, Instance, []);
            }
            catch
            {
                // Any exception reverts the draft and restores secrets, even after
                // CommitListsLockedAsync restored its own lists.
                draft.RevertInPlace();
                _secrets = originalSecrets;
                InvalidateAfterRestoreLocked();
                throw;
            }
        }, ct);
        // Only a commit raises the event; Rejected and Unchanged do not.
        if (outcome.Outcome == ConfigApplyOutcome.Committed)
        {
            ConfigChanged?.Invoke();
        }

        return outcome;
    }

    /// <summary>
    /// Reads a projection of the live value together with the loader revision
    /// and the instance in ONE <c>_sem</c> window, so no commit can land
    /// between the reads.
    /// </summary>
    public Task<(T Value, long Revision, string Instance)> ReadAsync<T>(
        Func<ConnectConfig, T> project,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The projection runs inside the lock, so value, revision and instance describe one state.
        // A projection returning live objects hands out references that later commits can change.
        return WithLockAsync("Configuration read", () =>
            Task.FromResult((project(_config), Revision, Instance)), ct);
    }

    /// <summary>
    /// Restores the captured config and secret resolution after a failed
    /// update.
    /// </summary>
    private void RollBackLocked(ConfigRollback rollback, SecretResolution secrets)
    {
        try
        {
            // A failing restore is logged; the secrets and the cache invalidation are still
            // restored, and the caller rethrows the original exception.
            rollback.Restore(_config);
        }
        catch (Exception rollbackEx)
        {
            _logger.LogError(rollbackEx, "Failed to restore committed config after update failure");
        }
        _secrets = secrets;
        InvalidateAfterRestoreLocked();
    }

    // The config was just restored to a value an earlier read may have
    // cached, so drop every cached attribution.
    private static void InvalidateAfterRestoreLocked()
    {
        WriteGateStats.InvalidateConfigRevisions();
    }

    private void BumpRevisionLocked()
    {
        WriteGateStats.InvalidateConfigRevisions();
        Interlocked.Increment(ref _revision);
    }

    /// <summary>
    /// A new top-level object over the SAME property values (MemberwiseClone,
    /// protected on System.Object) with the interface, mapping and mirror
    /// lists REPLACED by fresh copies, so edits to a candidate's lists leave
    /// the live config untouched. Items stay shared with the source.
    /// </summary>
    public static ConnectConfig ShallowCandidate(ConnectConfig config)
    {
        // MemberwiseClone copies every field, so the candidate still shares every other list, such
        // as profiles and origins, with the source.
        var candidate = (ConnectConfig)MemberwiseCloneMethod.Invoke(config, null)!;
        candidate.Interfaces = new List<InterfaceConfig>(config.Interfaces);
        candidate.Mappings = new List<SignalMapping>(config.Mappings);
        candidate.Mirrors = new List<MirrorRule>(config.Mirrors);
        return candidate;
    }

    /// <summary>
    /// Updates security-related fields (AllowedOrigins, PairedBridgeOrigins) and saves to disk
    /// atomically. Prevents lost updates from concurrent API calls.
    /// </summary>
    /// <param name="updater">Action that modifies the loaded config.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task UpdateSecuritySettingsAsync(Action<ConnectConfig> updater, CancellationToken ct = default)
    {
        await WithLockAsync("Configuration update", async () =>
        {
            // Snapshot the fields the updater is about to mutate, so a failed save leaves the
            // in-memory config matching the on-disk file. A failed pair-confirm must not leave a
            // phantom paired origin that the next successful save silently commits.
            var originalPaired = new List<string>(_config.PairedBridgeOrigins ?? new List<string>());
            var originalDenied = new List<string>(_config.DeniedBridgeOrigins ?? new List<string>());
            var originalAllowed = new List<string>(_config.AllowedOrigins ?? new List<string>());
            try
            {
                // The catch restores only the three origin lists, so the updater is expected to
                // change nothing else.
                updater(_config);
                // Security changes do not bump the loader revision.
                await WriteToDiskAsync(ct, bumpRevision: false);
            }
            catch
            {
                _config.PairedBridgeOrigins = originalPaired;
                _config.DeniedBridgeOrigins = originalDenied;
                _config.AllowedOrigins = originalAllowed;
                throw;
            }
        }, ct);
        // Security changes raise only SecuritySettingsChanged and leave Revision unchanged.
        SecuritySettingsChanged?.Invoke();
    }

    /// <summary>
    /// Updates Settings-owned service preferences and saves cleanly. Unlike
    /// security-only updates, these preferences affect service bind/start
    /// behavior and must notify running servers before the next startup.
    /// </summary>
    public async Task UpdateSettingsAsync(Action<ConnectConfig> updater, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(updater);
        await WithLockAsync("Configuration update", async () =>
        {
            var rollback = ConfigRollback.Capture(_config);
            var originalSecrets = _secrets;
            try
            {
                updater(_config);
                // Checked after the updater because a cast can store an undefined enum value; the
                // throw rolls the update back before anything is written.
                if (!System.Enum.IsDefined(_config.Performance))
                {
                    throw new System.ArgumentOutOfRangeException(nameof(_config.Performance));
                }
                // No revision bump; subscribers learn of the change through SettingsChanged only.
                await WriteToDiskAsync(ct, bumpRevision: false);
            }
            catch
            {
                RollBackLocked(rollback, originalSecrets);
                throw;
            }
        }, ct);
        SettingsChanged?.Invoke();
    }

    private void NormalizeBridgeOrigins(ConnectConfig config)
    {
        // Deny is the revocation barrier: normalize it first and remove every
        // paired entry that canonicalizes to it. AllowedOrigins remains a
        // separate list.
        var denied = NormalizeOriginList(config.DeniedBridgeOrigins, nameof(ConnectConfig.DeniedBridgeOrigins));
        var paired = NormalizeOriginList(config.PairedBridgeOrigins, nameof(ConnectConfig.PairedBridgeOrigins));
        // Compared after canonicalization, so two spellings of one origin match ordinally, and a
        // denied origin never stays paired.
        paired.RemoveAll(origin => denied.Contains(origin, StringComparer.Ordinal));
        config.DeniedBridgeOrigins = denied;
        config.PairedBridgeOrigins = paired;
        config.AllowedOrigins = NormalizeOriginList(config.AllowedOrigins, nameof(ConnectConfig.AllowedOrigins));
    }

    private List<string> NormalizeOriginList(List<string>? entries, string listName)
    {
        var normalized = new List<string>();
        if (entries == null)
        {
            // A null list becomes an empty one, so these fields are non-null after load.
            return normalized;
        }

        foreach (var entry in entries)
        {
            // Invalid entries are dropped with a warning; duplicates after canonicalization keep
            // their first position.
            var canonical = Program.NormalizeOrigin(entry);
            if (canonical == null)
            {
                _logger.LogWarning("Ignoring invalid origin '{Origin}' in {List}", entry, listName);
            }
            else if (!normalized.Contains(canonical, StringComparer.Ordinal))
            {
                normalized.Add(canonical);
            }
        }
        return normalized;
    }

    // Independent deep copy of the interfaces via a JSON round trip.
    private static List<InterfaceConfig> SnapshotInterfaces(IReadOnlyList<InterfaceConfig> interfaces)
        => JsonConvert.DeserializeObject<List<InterfaceConfig>>(
            JsonConvert.SerializeObject(interfaces),
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? [];

    // Reduces a model path to its lower-case file name without the model
    // extension.
    internal static string NormalizeModelName(string model)
    {
        var name = model.Trim().Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        // Example: C:\Models\Line1.iXD becomes line1; name[..^4] strips the four characters of the
        // extension, matched case-insensitively.
        if (name.EndsWith(".iXD", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        return name.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the configuration profile bound to a model: through the
    /// project manifest when one is loaded, otherwise by normalized model name.
    /// </summary>
    public ConnectProfile? FindProfileForModel(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        // Project store: the manifest maps the document to its profile reference.
        if (_project is { } project && project.Manifest is { } manifest)
        {
            // With a manifest loaded there is no fallback to model names: an unmapped document
            // yields null even if a profile records that model.
            var reference = manifest.FindConnectRef(model);
            return reference != null ? FindProfileByRef(reference) : null;
        }

        // Legacy lookup compares normalized file names, so the same file name in different folders
        // matches the same profile; the first hit wins.
        var key = NormalizeModelName(model);
        return _config.Profiles.FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p.Model) && NormalizeModelName(p.Model) == key);
    }


    /// <summary>Profile by its registry reference, or null (stable identity —
    /// distinguishes profiles that share a display name).</summary>
    public ConnectProfile? FindProfileByRef(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }
        // Both sides are normalized and compared case-insensitively; profiles without a reference
        // never match.
        var normalized = ProjectManifest.NormalizeModelPath(reference);
        return _config.Profiles.FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p.Ref)
            && string.Equals(ProjectManifest.NormalizeModelPath(p.Ref), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the described document's identified profile is already the live set.</summary>
    public bool IsAlreadyActiveForModel(string model)
    {
        var profile = FindProfileForModel(model);
        return profile != null && IsActiveProfile(profile);
    }

    /// <summary>
    /// Every document the manifest binds to the profile's registry reference
    /// (path, else id). Empty when no project manifest is loaded or the
    /// profile carries no reference.
    /// </summary>
    public IReadOnlyList<string> DocumentsBoundTo(ConnectProfile profile)
    {
        if (_project is not { } project || project.Manifest is not { } manifest
            || string.IsNullOrWhiteSpace(profile.Ref))
        {
            return [];
        }
        // Entries with neither path nor id are dropped.
        return manifest.DocumentsFor(profile.Ref).Select(d => d.Path ?? d.Id ?? "").Where(p => p.Length > 0).ToList();
    }

    /// <summary>
    /// Activates a profile by name: sets ActiveProfile and replaces the live
    /// interfaces, mirrors and mappings with the profile's. A name shared by
    /// several profiles is refused.
    /// </summary>
    public Task<bool> ActivateProfileAsync(string name, CancellationToken ct = default) =>
        ActivateAsync(() => ResolveByName(name), ct);

    /// <summary>By registry reference — stable for profiles sharing a display name.</summary>
    public Task<bool> ActivateProfileByRefAsync(string reference, CancellationToken ct = default) =>
        ActivateAsync(() => FindProfileByRef(reference), ct);

    /// <summary>Activation of a given profile — by reference when it carries one, else by name.</summary>
    public Task<bool> ActivateBoundProfileAsync(ConnectProfile profile, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(profile.Ref) ? ActivateProfileAsync(profile.Name, ct)
            : ActivateProfileByRefAsync(profile.Ref, ct);

    // Name → present profile. More than one match is a refusal, never a pick.
    private ConnectProfile? ResolveByName(string name)
    {
        var matches = ProfilesNamed(name);
        if (matches.Count <= 1)
        {
            // Zero matches give null; one gives that profile.
            return matches.FirstOrDefault();
        }
        _logger.LogError(
            "Activation by name '{Name}' refused: {Count} profiles share that name ({References}); activate by reference instead",
            name, matches.Count, string.Join(", ", matches.Select(p => p.Ref ?? "(in project)")));
        return null;
    }

    // The shared activation body: resolve under the lock, no-op when already
    // active. A missing or rejected target changes nothing. Raises
    // ConfigChanged outside the lock when something changed.
    private async Task<bool> ActivateAsync(Func<ConnectProfile?> resolve, CancellationToken ct)
    {
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            // Resolved inside the lock, so the profile list cannot change between lookup and
            // switch.
            var target = resolve();
            if (target == null)
            {
                return (Found: false, Changed: false);
            }

            if (IsActiveProfile(target))
            {
                // Same profile: nothing to write, no event.
                return (Found: true, Changed: false);
            }

            // Policy before mutation: a rejected target never leaves the
            // prior profile's live interfaces replaced.
            var allowPreflight = EnforceInterfaceAllowList(new ConnectConfig { Interfaces = target.Interfaces });
            if (!allowPreflight.IsAllowed)
            {
                _logger.LogError(
                    "Profile '{ProfileName}' is not the loaded document's profile: interface types {TargetTypes} are not admitted by this engine (allowed: {AllowedTypes}); change not applied. 2.0.1 freeze contract.",
                    target.Name,
                    string.Join(", ", allowPreflight.RejectedTypes),
                    string.Join(", ", allowPreflight.AllowedTypes));
                // A rejected target reports Found false, the same as a missing one.
                return (Found: false, Changed: false);
            }

            // Before the switch: the outgoing profile keeps its live set.
            WriteBackLiveSet();
            // A throwaway config already at revision 1 migrates only the target profile's cycles,
            // once, when the profile is below revision 1. The live config's own performance level
            // is untouched.
            MigratePerformance(new()
            {
                ConfigRevision = 1,
                Profiles = [target]
            });
            _config.Interfaces = target.Interfaces;
            _config.Mirrors = target.Mirrors;
            _config.Mappings = target.Mappings;
            _config.ActiveProfile = target.Name;
            // The legacy engine tracks the active profile by name only.
            if (_project != null)
            {
                _config.ActiveProfileRef = target.Ref;
            }
            // Runs on the newly live interfaces, so a target with the retired simulation type or
            // rules without ids is migrated. The result is ignored because the write follows
            // anyway.
            Migrate(_config);
            ClampUpdateCycles(_config);
            ResolveSecrets();
            await WriteToDiskAsync(ct);
            _logger.LogInformation(
                "Activated profile '{ProfileName}' ({Interfaces} interface(s)){Model}",
                target.Name, target.Interfaces.Count,
                string.IsNullOrWhiteSpace(target.Model)
                    ? ""
                    : " for model '" + target.Model + "'");
            return (Found: true, Changed: true);
        }, ct);

        if (outcome.Changed)
        {
            ConfigChanged?.Invoke();
        }

        return outcome.Found;
    }

    /// <summary>
    /// Saves the live configuration as a named profile (created when absent),
    /// records the model name against it and makes it the active profile.
    /// </summary>
    public async Task SaveProfileAsync(string name, string model, CancellationToken ct = default)
    {
        await WithLockAsync("Configuration update", async () =>
        {
            var matches = ProfilesNamed(name);
            if (matches.Count > 1)
            {
                // Saving by name would overwrite an arbitrary one of them.
                _logger.LogError(
                    "Cannot save profile '{Name}' by name: {Count} profiles share that name ({References}); rename one of them first",
                    name, matches.Count, string.Join(", ", matches.Select(p => p.Ref ?? "(in project)")));
                return;
            }
            // After the check above at most one profile matches, so this finds that one or none.
            var profile = _config.Profiles.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                profile = new() { Name = name };
                _config.Profiles.Add(profile);
            }

            // A blank model clears the binding; otherwise the model is stored trimmed.
            profile.Model = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
            if (_project != null)
            {
                // Keep the binding a previous save already carries; mint one
                // for a name saved the first time.
                profile.Ref ??= MintProfileReference(profile.Name);
            }

            profile.ConfigRevision = _config.ConfigRevision;
            // Deep copies, unlike WriteBackLiveSet which shares the live lists, so later live
            // edits leave the saved profile as it is.
            profile.Interfaces = DeepClone(_config.Interfaces);
            profile.Mirrors = DeepClone(_config.Mirrors);
            profile.Mappings = DeepClone(_config.Mappings);

            // Activating what was just saved keeps the persisted state
            // coherent.
            _config.ActiveProfile = profile.Name;
            if (_project != null)
            {
                _config.ActiveProfileRef = profile.Ref;
            }
            await WriteToDiskAsync(ct);
        }, ct);
        ConfigChanged?.Invoke();
    }

    /// <summary>
    /// Copies the live interfaces, mirror rules and signal mappings into the
    /// active profile, so live changes survive a re-activation. Creates a
    /// profile named after the active profile (or the programmatic default)
    /// when none resolves. The caller must hold the lock.
    /// </summary>
    private void WriteBackLiveSet()
    {
        // Every project write with writeBackLiveSet true passes here, so the active profile
        // receives the live lists before the files are written.
        var target = FindActiveProfile();
        if (target == null)
        {
            // Materialize the live set as a profile carrying the active name.
            var name = string.IsNullOrWhiteSpace(_config.ActiveProfile)
                ? ProfileCatalog.ProgrammaticName
                : _config.ActiveProfile!;
            target = new() { Name = name };
            _config.Profiles.Add(target);
            // Only with a project store does the new profile become active by name and reference
            // here.
            if (_project != null)
            {
                target.Ref ??= MintProfileReference(name);
                _config.ActiveProfile = name;
                _config.ActiveProfileRef = target.Ref;
            }
        }

        target.ConfigRevision = _config.ConfigRevision;
        // Shared references, not copies: afterwards the active profile and the live config hold
        // the same list objects.
        target.Interfaces = _config.Interfaces;
        target.Mirrors = _config.Mirrors;
        target.Mappings = _config.Mappings;
    }

    /// <summary>
    /// Removes a stored profile (the live configuration keeps running unchanged).
    /// </summary>
    /// <returns>True unless the name is shared by several profiles.</returns>
    public async Task<bool> DeleteProfileAsync(string name, CancellationToken ct = default)
    {
        var outcome = await WithLockAsync("Configuration update", async () =>
        {
            var matches = ProfilesNamed(name);
            if (matches.Count > 1)
            {
                // Deleting by name would remove an arbitrary one of them.
                _logger.LogError(
                    "Cannot delete profile '{Name}' by name: {Count} profiles share that name ({References}); delete the default-named profile first (carry-forward will not rebuild it while data profiles remain)",
                    name, matches.Count, string.Join(", ", matches.Select(p => p.Ref ?? "(in project)")));
                return (Found: false, Changed: false);
            }
            // An unknown name still writes the config and returns true; only an ambiguous name
            // returns false.
            var removed = matches.FirstOrDefault();
            if (removed != null)
            {
                _config.Profiles.Remove(removed);
            }

            // A blank-named profile can be active by reference while the name
            // compare misses it.
            if (string.Equals(_config.ActiveProfile, name, StringComparison.OrdinalIgnoreCase) ||
                (removed != null && IsActiveProfile(removed)))
            {
                _config.ActiveProfile = null;
                _config.ActiveProfileRef = null;
            }

            await WriteToDiskAsync(ct);
            // Remove the profile's project file only after the state write
            // succeeded.
            if (_project != null && removed != null)
            {
                // A failing state write throws before this line, which leaves the profile file in
                // place.
                _project.DeleteProfile(removed.Ref);
            }
            return (Found: true, Changed: true);
        }, ct);
        if (outcome.Changed)
        {
            ConfigChanged?.Invoke();
        }

        return outcome.Found;
    }

    /// <summary>An activation deferred while interfaces still have pending connection requests.</summary>
    public sealed record PendingActivation(string Profile, string ConnectRef, IReadOnlyList<string> ConnectedInterfaces);

    /// <summary>Outcome of <see cref="ReloadForDocumentAsync"/>.</summary>
    public sealed record ActiveDocumentResult(
        bool Reloaded,
        string? ActiveProfile,
        string? ConnectRef,
        string? Created,
        PendingActivation? Pending,
        string? ActivationError);

    /// <summary>
    /// The project's activation path: rescan the project files when the
    /// manifest or a profile file changed outside this host, remember the
    /// opened document, and activate its bound profile by reference.
    /// </summary>
    public async Task<ActiveDocumentResult> ReloadForDocumentAsync(
        string? documentId,
        string? path,
        bool force = false,
        Func<IReadOnlyList<string>>? connectedInterfaces = null,
        CancellationToken ct = default)
    {
        // Legacy engine: nothing is scanned or activated; only the active name is reported.
        if (_project == null)
        {
            return new(false, _config.ActiveProfile, null, null, null, null);
        }

        // Takes and releases the lock itself; the activation below acquires it again.
        var reloaded = await RescanIfChangedAsync(ct);
        var document = _project.Manifest?.FindDocument(documentId, path);
        // Runs for every found document, mapped or not, so a later save can place a minted
        // reference in this document's folder.
        var created = RememberDocumentAndTakeCreated(document);
        var connectRef = document?.ConnectRef;
        if (string.IsNullOrWhiteSpace(connectRef))
        {
            // No mapping yet: the document keeps the active configuration
            // until SAVE writes one. The context stays for that write.
            return new(reloaded, _config.ActiveProfile, null, created, null, null);
        }

        var target = FindProfileByRef(connectRef);
        if (target == null)
        {
            _logger.LogWarning(
                "{Document} is mapped to {ConnectRef}, but no profile file carries that reference; reload it from the portal UI or author it with a host UI wizard",
                documentId ?? path ?? "(unnamed)", connectRef);
            return new(reloaded, _config.ActiveProfile, connectRef, created, null, "NO_PROFILE_FILE");
        }

        if (IsActiveProfile(target))
        {
            return new(reloaded, _config.ActiveProfile, connectRef, created, null, null);
        }

        // Interfaces with pending connection requests defer the activation
        // unless forced.
        IReadOnlyList<string> connected = force ? [] : connectedInterfaces?.Invoke() ?? [];
        if (connected.Count > 0)
        {
            _logger.LogInformation(
                "Activation of profile '{ProfileName}' for document '{Document}' is pending: {Count} interface ports with pending connection requests ({ConnectedPorts}); the engine proceeds as soon as these requests resolve",
                target.Name, documentId ?? path ?? "(unnamed)", connected.Count,
                string.Join(", ", connected));
            return new(reloaded, _config.ActiveProfile, connectRef, created,
                new(target.Name, connectRef, connected), null);
        }

        // ActivateAsync repeats this check under the lock; this copy lets the result carry a
        // specific error code.
        var allowPreflight = EnforceInterfaceAllowList(new ConnectConfig { Interfaces = target.Interfaces });
        if (!allowPreflight.IsAllowed)
        {
            _logger.LogError(
                "Document '{Document}' is bound to profile '{ProfileName}', whose interface types {RejectedTypes} are not admitted by this engine (allowed: {AllowedTypes}); activation refused",
                documentId ?? path ?? "(unnamed)", target.Name,
                string.Join(", ", allowPreflight.RejectedTypes),
                string.Join(", ", allowPreflight.AllowedTypes));
            return new(reloaded, _config.ActiveProfile, connectRef, created, null, "INTERFACE_TYPE_NOT_ALLOWED");
        }

        // The reference is resolved again under the lock, and a false result becomes a generic
        // error text.
        var activated = await ActivateProfileByRefAsync(connectRef, ct);
        return new(reloaded, _config.ActiveProfile, connectRef, created, null,
            activated ? null : "profile activation failed");
    }

    // Registers the document as the current context and hands back a
    // reference minted for this same document, unless its mapping already
    // carries that reference.
    private string? RememberDocumentAndTakeCreated(ProjectManifestDocument? document)
    {
        if (document == null)
        {
            return null;
        }
        // The id wins over the path as the context key.
        var key = !string.IsNullOrWhiteSpace(document.Id) ? document.Id : document.Path ?? "";
        _documentContext = new(key, FolderOfDocument(document.Path));
        // A reference minted for another document stays pending for it; only the same key,
        // compared case-insensitively, takes it.
        if (_createdReference == null || !string.Equals(_createdForKey, key, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var taken = _createdReference;
        // Taken once: the fields are cleared before the mapping check, so a second call returns
        // null.
        _createdReference = null;
        _createdForKey = null;
        var mapped = document.ConnectRef;
        if (!string.IsNullOrWhiteSpace(mapped)
            && string.Equals(ProjectManifest.NormalizeModelPath(mapped),
                ProjectManifest.NormalizeModelPath(taken), StringComparison.OrdinalIgnoreCase))
        {
            return null; // the mapping already carries this reference
        }
        return taken;
    }

    // Reduced manifest path (dirname); empty for a root-level document.
    private static string? FolderOfDocument(string? documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            return null;
        }
        var normalized = ProjectManifest.NormalizeModelPath(documentPath);
        var slash = normalized.LastIndexOf('/');
        // For a normalized path such as plant/line1/main.iXD the folder is plant/line1.
        return slash >= 0 ? normalized[..slash] : "";
    }

    private string? _lastManifestHash;

    /// <summary>
    /// Rescans when the manifest or any profile file changed since the last
    /// scan; true when a rescan happened.
    /// </summary>
    private async Task<bool> RescanIfChangedAsync(CancellationToken ct)
    {
        return await WithLockAsync("Configuration documentRescan", async () =>
        {
            var manifestHash = await TryReadManifestHashAsync(ct);
            var snapshot = SnapshotProfileFiles();

            // An unreadable manifest (null hash) counts as unchanged, so only the profile stamps
            // decide. A null _lastManifestHash, as before the first readable manifest, always
            // forces a rescan.
            var manifestCurrent = manifestHash == null || manifestHash == _lastManifestHash;
            if (_lastManifestHash != null && manifestCurrent && SameSnapshot(snapshot))
            {
                return false;
            }
            // Reload runs and the hash is recorded only for a readable manifest; after an
            // unreadable read Reload is not called.
            if (manifestHash != null)
            {
                _project!.Reload(warning => _logger.LogWarning("{Warning}", warning));
                _lastManifestHash = manifestHash;
            }

            if (RescanProfileFiles())
            {
                // A failed write keeps the pending migration for the next load.
                try
                {
                    await WriteToDiskAsync(ct, bumpRevision: false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex,
                        "Could not clean up the legacy config file; the pending migration is retried on the next load");
                }
            }
            // The cleanup write above runs with bumpRevision false, so one rescan advances
            // Revision exactly once, whether that write ran, was skipped or failed with an IO
            // error.
            BumpRevisionLocked();
            // The snapshot is retaken after the write because WriteToDiskAsync rewrites the
            // project's profile files. Stamping before it would make this host's own write look
            // like an outside change on the next call.
            _profileSnapshot = SnapshotProfileFiles();
            return true;
        }, ct);
    }

    // Hash of the manifest content; a fixed marker when the file is absent,
    // null when it stayed unreadable. A non-atomic editor may expose a sharing
    // violation or a half-written content for the length of one write, so the
    // read is retried a few times.
    private const int ManifestReadAttempts = 3;
    private const int ManifestRetryDelayMs = 40;

    private async Task<string?> TryReadManifestHashAsync(CancellationToken ct)
    {
        var path = Path.Combine(_project!.ProjectRoot!, ProjectManifest.FileName);
        for (var attempt = 1; attempt <= ManifestReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // A fixed marker rather than null, so a manifest that stays absent compares as
                    // unchanged, while one that appears or disappears changes the hash and
                    // triggers Reload.
                    return "(absent)";
                }

                var text = await File.ReadAllTextAsync(path, ct);
                // The parse only validates. Newtonsoft's JsonReaderException derives from
                // JsonException, so half-written content lands in the retry catch instead of being
                // hashed.
                JToken.Parse(text); // a half-written or non-atomic edit
                return Hash(Encoding.UTF8.GetBytes(text));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                if (attempt == ManifestReadAttempts)
                {
                    _logger.LogWarning(ex,
                        "{Path} stayed unreadable after {Attempts} attempts; keeping the previous configuration this cycle",
                        path, ManifestReadAttempts);
                    return null;
                }

                // With three attempts the delay runs at most twice, about 80 ms in all.
                // Cancellation during the delay throws out of the method rather than returning
                // null.
                await Task.Delay(ManifestRetryDelayMs, ct);
            }
        }
        // Not reached, since the last attempt returns from inside the catch; the language requires
        // a return after the loop.
        return null;
    }

    // Length and write time per profile file; only changed files are re-read
    // and hashed.
    private Dictionary<string, ProfileStamp> SnapshotProfileFiles()
    {
        var snapshot = new Dictionary<string, ProfileStamp>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in _project!.DiscoverProfileRefs())
        {
            // An unresolvable reference is left out of the snapshot, so a count change against the
            // previous snapshot still reports a difference.
            var path = _project.Resolve(reference, ProjectConnectStore.ProfileFileName);
            if (path == null)
            {
                continue;
            }

            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    continue;
                }

                // A file whose length and last-write ticks match its previous stamp reuses the
                // cached hash without a read. For example, a 2048-byte file with unchanged ticks
                // is not hashed again, but one rewritten to the same length with new ticks is.
                if (_profileSnapshot.TryGetValue(reference, out var cached)
                    && cached.Length == info.Length
                    && cached.TicksUtc == info.LastWriteTimeUtc.Ticks)
                {
                    snapshot[reference] = cached;
                    continue;
                }

                snapshot[reference] = new(info.Length, info.LastWriteTimeUtc.Ticks,
                    Hash(File.ReadAllBytes(path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Profile file {Path} not stable for snapshotting", path);

                // A unique hash, so an unstable file never compares equal.
                snapshot[reference] = new(-1, 0, Guid.NewGuid().ToString());
            }
        }
        return snapshot;
    }

    private bool SameSnapshot(Dictionary<string, ProfileStamp> snapshot)
    {
        // Equal counts plus every new key found in the old map means the key sets are identical.
        // After that, only the hashes decide.
        if (snapshot.Count != _profileSnapshot.Count)
        {
            return false;
        }

        foreach (var (reference, stamp) in snapshot)
        {
            if (!_profileSnapshot.TryGetValue(reference, out var cached))
            {
                return false;
            }

            if (!string.Equals(cached.Hash, stamp.Hash, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Present ⊇ snapshot with equal counts means no extra profile either.
        return true;
    }

    /// <summary>
    /// Uppercase hex of SHA-256, 64 characters, compared ordinally.
    /// </summary>
    private static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    // Deep copy via a JSON round trip.
    private static T? DeepClone<T>(T value) =>
        JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

    /// <summary>
    /// Saves configuration to disk. Must be called within the lock.
    /// </summary>
    private async Task WriteToDiskAsync(
        CancellationToken ct,
        bool bumpRevision = true,
        bool writeBackLiveSet = true)
    {
        // Legacy continuity writes record the document being written for.
        var previousDocument = _config.WebDocument;
        // Only revision-bumping writes of the legacy engine record the write document. Security
        // and settings writes keep the recorded one.
        if (bumpRevision && !IsProjectScoped && DocumentLease.ConfigurationWriteDocument is { } writeFocus)
        {
            _config.WebDocument = writeFocus;
        }

        try
        {
            if (_project != null)
            {
                await WriteProjectToDiskAsync(ct, writeBackLiveSet);
                // Bumped only after the whole commit succeeded.
                if (bumpRevision)
                {
                    BumpRevisionLocked();
                }
                return;
            }

            await WriteWithBackupAsync(_configPath,
                () => JsonConvert.SerializeObject(_config, Formatting.Indented), ct);

            // Bumped only after the write SUCCEEDED: a failed save must not
            // advance Revision.
            if (bumpRevision)
            {
                BumpRevisionLocked();
            }

            _logger.LogInformation("Configuration saved to {Path}", _configPath);
        }
        catch
        {
            // A failed write puts the recorded document back, so memory matches the file that was
            // not replaced.
            _config.WebDocument = previousDocument;
            throw;
        }
    }

    /// <summary>
    /// Project persistence: every profile with an addressable file is written,
    /// blanked secrets first, then the host config file last. Previous file
    /// images are journaled and restored on any failure. A profile without an
    /// addressable file is skipped and logged, unless it is the active one,
    /// which refuses the commit.
    /// </summary>
    private async Task WriteProjectToDiskAsync(CancellationToken ct, bool writeBackLiveSet = true)
    {
        if (writeBackLiveSet)
        {
            // Runs before the path checks, so a profile it materializes is written in this same
            // commit.
            WriteBackLiveSet();
        }

        var named = new List<(ConnectProfile Profile, string Candidate)>();
        var failed = 0;
        foreach (var profile in _config.Profiles)
        {
            if (_project!.ProfilePath(profile) is not { } candidate)
            {
                // The active profile must be written; any other unaddressable
                // profile is skipped.
                if (IsActiveProfile(profile))
                {
                    // Thrown before any file is touched, so a refused commit leaves the project
                    // files unchanged.
                    throw new ProfileWriteException(
                        $"Profile '{profile.Name}' is the active profile but has no addressable file (reference '{profile.Ref ?? "(in project)"}'); the commit is refused so data is never recorded without interfaces");
                }

                // Counted only for the final log line; the commit proceeds without that profile.
                failed++;
                _logger.LogError("Profile '{Profile}' has no addressable file (reference '{Reference}'); nothing is recorded for it",
                    profile.Name, profile.Ref ?? "(no reference)");
                continue;
            }
            named.Add((profile, candidate));
        }

        // Blanking mutates the read secrets file, which is then written as is.
        var secretsFile = _project!.ReadSecrets();
        var blankedFile = ProjectSecrets.Blank(
            [_config], _secrets, secretsFile, null);

        // Previous images are captured before each file is written; a failure
        // at any step restores the journal.
        var journal = new FilePreimages();
        try
        {
            // The secrets file is rewritten only when blanking changed it and the project has a
            // secrets path.
            if (blankedFile)
            {
                if (_project.SecretsPath is not null)
                {
                    _project.WriteSecrets(secretsFile, journal.Capture);
                }
            }
            foreach (var (profile, candidate) in named)
            {
                // A false return aborts the whole commit. The journal then restores every file
                // already written, the secrets file included.
                if (!_project.WriteProfile(profile, journal.Capture))
                {
                    throw new ProfileWriteException(
                        $"Profile file for '{profile.Name}' (reference '{profile.Ref ?? "(in project)"}') could not be written to the project store; nothing is recorded for it");
                }
            }
            // The host file's previous image is journaled before its write, so a failed host write
            // is restored too.
            journal.Capture(_configPath);
            await WriteHostConfigAsync(ct);
        }
        catch
        {
            // Each restore failure is logged on its own, and the original exception is what the
            // caller sees.
            foreach (var restoreFailure in journal.Restore())
            {
                _logger.LogError(restoreFailure, "Could not restore a previous image of a failed host commit");
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, pairing the Blank call above.
            ProjectSecrets.Unblank([_config], _secrets);
        }
        _logger.LogInformation(
            "Configuration saved to project files ({Profiles} profile(s) in {ProjectRoot}{Partial})",
            _config.Profiles.Count,
            _project.ProjectRoot,
            failed == 0 ? "" : $", {failed} without an addressable path");
    }

    // The host file is written without the profile list (the profiles live
    // in their own files); the live config keeps its profiles afterwards.
    private async Task WriteHostConfigAsync(CancellationToken ct)
    {
        var profiles = _config.Profiles;
        try
        {
            // The list is emptied only for serialization. The finally puts the same list instance
            // back even when the write throws.
            _config.Profiles = [];
            await WriteWithBackupAsync(_configPath,
                () => JsonConvert.SerializeObject(_config, Formatting.Indented), ct);
        }
        finally
        {
            _config.Profiles = profiles;
        }
    }

    /// <summary>
    /// Writes a file with automatic backup. Creates a directory if needed.
    /// Copies an existing file to .bak before the atomic write via temp-file + move.
    /// Must be called within the lock held by the caller.
    /// </summary>
    internal static async Task WriteWithBackupAsync(string path, Func<string> serialize, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The .bak copy is overwritten on every save, so it holds the version before the latest
        // one. For connect-config.json the side files are connect-config.json.bak and
        // connect-config.json.tmp.
        if (File.Exists(path))
        {
            var bakPath = path + ".bak";
            TransientFileRetry.Run(() => File.Copy(path, bakPath, overwrite: true));
        }

        // Serialize INSIDE the lock.
        var json = serialize();

        // The temp file sits in the target's directory, so the overwriting move never crosses
        // volumes and the target is replaced in one step.
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, json, ct);

        TransientFileRetry.Run(() => File.Move(tempPath, path, overwrite: true));
    }

    private bool Migrate(ConnectConfig config)
    {
        var migrated = MigratePerformance(config);

        // The retired simulation type is renamed to the simulation collector.
        foreach (var iface in config.Interfaces)
        {
            // The second test skips an interface already holding the collector's exact type name.
            if (string.Equals(iface.Type, "simulation", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(iface.Type, ProfileCatalog.TypeSimulationCollector, StringComparison.Ordinal))
            {
                iface.Type = ProfileCatalog.TypeSimulationCollector;
                migrated = true;
            }
        }

        // Mirror rules persisted without an id get one.
        migrated |= MigrateMirrorIds(config);

        // A file without a schema version gets MCP enabled with writes allowed. The version
        // stamped here keeps later loads from repeating it.
        if (!config.SchemaVersion.HasValue)
        {
            config.McpEnabled = true;
            config.McpAllowWrite = true;
            config.SchemaVersion = CurrentSchemaVersion;
            migrated = true;
        }
        return migrated;
    }

    // Every rule of the config and of every profile gets an identity; true
    // when a rule was missing one.
    private static bool MigrateMirrorIds(ConnectConfig config)
    {
        var migrated = MirrorResolver.EnsureRuleIds(config.Mirrors);
        foreach (var profile in config.Profiles)
        {
            migrated |= MirrorResolver.EnsureRuleIds(profile.Mirrors);
        }
        return migrated;
    }

    private async Task PersistMigrationAsync(CancellationToken ct)
    {
        try
        {
            // No ConfigChanged and no live-set write-back: the migration only
            // normalizes the on-disk representation.
            await WriteToDiskAsync(ct, writeBackLiveSet: false);
            _logger.LogInformation("Config migrated to schema v{SchemaVersion}", CurrentSchemaVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex,
                "Could not persist the schema v{SchemaVersion} migration to {Path}; it will be retried on the next save",
                CurrentSchemaVersion, _configPath);
        }
    }

    /// <summary>
    /// Performance migration: an undefined performance level becomes High, and
    /// the config and every profile below revision 1 have their update cycles
    /// migrated once. True when anything changed.
    /// </summary>
    internal bool MigratePerformance(ConnectConfig config)
    {
        // An undefined level, such as a number from a hand-edited file, becomes High.
        var changed = !Enum.IsDefined(config.Performance);
        if (changed)
        {
            config.Performance = PerformanceLevel.High;
        }

        // Revision 1 marks the cycle migration done, so each config and profile migrates at most
        // once.
        if (config.ConfigRevision < 1)
        {
            MigrateCycles(config.Interfaces);
            config.ConfigRevision = 1;
            changed = true;
        }
        foreach (var profile in config.Profiles)
        {
            if (profile.ConfigRevision < 1)
            {
                MigrateCycles(profile.Interfaces);
                profile.ConfigRevision = 1;
                changed = true;
            }
        }

        return changed;
    }

    // Interfaces of this type still on the retired 10 ms default move to 2 ms.
    private void MigrateCycles(IEnumerable<InterfaceConfig> interfaces)
    {
        foreach (var iface in interfaces)
        {
            // Only interfaces on exactly 10 ms move, for example 10 to 2, while 12 or 5 stay. 2 ms
            // is above the 1 ms floor ClampUpdateCycles keeps for this type.
            if (string.Equals(iface.Type, "modbus-server", StringComparison.OrdinalIgnoreCase)
                && iface.UpdateCycleMs == MinUpdateCycleMs)
            {
                iface.UpdateCycleMs = 2;
                _logger.LogInformation("Colony interface '{InterfaceId}' migrated from the retired 10 ms default to 2 ms", iface.Id);
            }
        }
    }

    /// <summary>
    /// Keeps Modbus TCP server cycles at or above 1 ms and all other cycles at
    /// or above 10 ms, and resets an out-of-range write refresh to 0.
    /// </summary>
    private void ClampUpdateCycles(ConnectConfig config)
    {
        foreach (var iface in config.Interfaces)
        {
            // Guard 0..3600 s: a negative value from a malformed save or a
            // huge one is reset.
            if (iface.WriteRefreshSec is < 0 or > 3600)
            {
                _logger.LogWarning("Config guard: writeRefreshSec out of range on '{InterfaceId}' ({Value}), reset to 0",
                    iface.Id, iface.WriteRefreshSec);
                iface.WriteRefreshSec = 0;
            }

            // For example, a "modbus-server" at 0 ms rises to 1 ms, and any other type at 5 ms
            // rises to 10 ms.
            var min = string.Equals(iface.Type, "modbus-server", StringComparison.OrdinalIgnoreCase) ? 1 : MinUpdateCycleMs;
            if (iface.UpdateCycleMs < min)
            {
                _logger.LogWarning(
                    "Config guard: update cycle too small on '{InterfaceId}' ({Previous} ms), raised to the shared {Min} ms floor",
                    iface.Id, iface.UpdateCycleMs, min);
                iface.UpdateCycleMs = min;
            }
        }
    }

    /// <summary>
    /// Preflight count of enabled admission signals the configuration would
    /// create. No value is truncated or dropped. Distinct names are counted.
    /// </summary>
    public SignalLimitPreflightResult EnforceSignalLimit(ConnectConfig config)
    {
        // Without a license service the limit is int.MaxValue, so every count is allowed.
        var limit = _licenseService?.MaxSignals ?? int.MaxValue;
        // Only enabled interfaces count, and a name used by several interfaces counts once,
        // ordinally.
        string[] requestedSignals = config.Interfaces
            .Where(iface => iface.Enabled)
            .SelectMany(LicenseService.AdmissionNames)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (requestedSignals.Length > limit)
        {
            // The rejected names are those past the limit in enumeration order; 120 distinct names
            // against a limit of 100 list the last 20.
            return SignalLimitPreflightResult.Rejected(
                limit,
                requestedSignals.Length,
                requestedSignals.Skip(limit).ToArray());
        }

        return SignalLimitPreflightResult.Allowed(limit, requestedSignals.Length);
    }

    /// <summary>
    /// Preflight of a candidate's interface types against the host allow-list:
    /// one distinct rejected list, no mutation. Unrestricted builds always
    /// admit.
    /// </summary>
    public InterfaceAllowListPreflightResult EnforceInterfaceAllowList(ConnectConfig candidate)
    {
        if (_allowList.IsUnrestricted)
        {
            return InterfaceAllowListPreflightResult.Allowed();
        }

        // A null type is tested as an empty string; rejected types are made distinct
        // case-insensitively.
        string[] rejected = candidate.Interfaces
            .Select(iface => iface.Type ?? string.Empty)
            .Where(type => !_allowList.IsAllowed(type))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return rejected.Length == 0
            ? InterfaceAllowListPreflightResult.Allowed()
            : InterfaceAllowListPreflightResult.Rejected(rejected, _allowList.Types);
    }

    // Every _sem acquisition is bounded by a 5 s timeout: a store stuck
    // behind a stalled operation surfaces as an explicit busy exception
    // instead of an unbounded wait.
    private async Task WithLockAsync(string timeoutMessage, Func<Task> body, CancellationToken ct)
    {
        // The wait gives up after 5 s and throws ConfigStoreBusyException; a cancelled token
        // throws OperationCanceledException instead. Either way the semaphore was never taken, so
        // it is not released.
        var acquired = await _sem.WaitAsync(TimeSpan.FromSeconds(5), ct);
        if (!acquired)
        {
            throw new ConfigStoreBusyException(timeoutMessage);
        }
        try
        {
            await body();
        }
        finally
        {
            // Publishing before the release means whoever takes the lock next, or reads Committed
            // after it, sees the config as this window left it. The inner finally still releases
            // the semaphore if publishing throws.
            try
            {
                // Published on EVERY lock release — commit, rollback and
                // failure alike.
                PublishCommittedLocked();
            }
            finally
            {
                _sem.Release();
            }
        }
    }

    /// <summary>
    /// Same acquisition and publication as the non-generic overload; the two must stay in step.
    /// </summary>
    private async Task<T> WithLockAsync<T>(string timeoutMessage, Func<Task<T>> body, CancellationToken ct)
    {
        var acquired = await _sem.WaitAsync(TimeSpan.FromSeconds(5), ct);
        if (!acquired)
        {
            throw new ConfigStoreBusyException(timeoutMessage);
        }
        try
        {
            return await body();
        }
        finally
        {
            try
            {
                PublishCommittedLocked();
            }
            finally
            {
                _sem.Release();
            }
        }
    }

    // MemberwiseClone is protected on System.Object, so it is invoked by reflection.
    private static readonly System.Reflection.MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod(
        "MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
}
