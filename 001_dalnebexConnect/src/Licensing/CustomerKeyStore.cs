using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalnebex.Connect.Licensing;

/// <summary>
/// The saved customer key (user-private file in the licence directory), its revision and the licence token
/// it owns. All reads and writes run under <see cref="Locked{T}"/>: a process lock plus a cross-process lock file.
/// </summary>
public sealed class CustomerKeyStore
{
    public const string FileName = "customer-key.json";
    /// <summary>
    /// The lock lives in its own file, apart from the data file that Save rewrites.
    /// </summary>
    private const string LockFileName = "customer-key.lock";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string directory;
    private readonly string path;
    private readonly object sync = new();
    /// <summary>
    /// Nesting depth of Locked on the owning thread. The lock file and the loaded state belong to
    /// the outermost call.
    /// </summary>
    private int depth;
    private State? current;

    public CustomerKeyStore(string directory)
    {
        this.directory = Path.GetFullPath(directory);
        path = Path.Combine(this.directory, FileName);
    }

    /// <summary>The licence token a customer key activated: its token id and the portal's key generation.</summary>
    public sealed record Owner(string Jti, long KeyGeneration);

    /// <summary>The mutable state handed to <see cref="Locked{T}"/>.</summary>
    public sealed class State
    {
        public CustomerKey? Key { get; set; }
        public long Revision { get; set; }
        public Owner? Owner { get; set; }
        public Owner? PendingOwner { get; set; }
    }

    /// <summary>What the API shows: never the key itself.</summary>
    public object Status => Locked(state => (object)new
    {
        // Shared lock; only the masked form and key id leave the store.
        hasKey = state.Key is not null,
        key = state.Key?.Masked,
        keyId = state.Key?.KeyId,
        revision = state.Revision,
        licenseBound = state.Owner is not null
    }, true);

    public bool HasStoredKey => Locked(state => state.Key is not null, true);

    /// <summary>Saves a new key (ArgumentException when it is not shaped like a customer key).</summary>
    public void Set(string value)
    {
        // Parsing happens before locking, so a malformed value changes nothing. Null goes through
        // the same check as empty text.
        var key = CustomerKey.Parse(value ?? string.Empty);
        Locked(state =>
        {
            // Revision grows only when the credential changes. In-flight refreshes compare it, so
            // re-saving the same key does not abandon them.
            if (state.Key?.Credential != key.Credential)
            {
                state.Key = key;
                state.Revision++;
            }
            Save(state);
            return true;
        });
    }

    public void Clear() => Locked(state => { ClearLocked(); return true; });

    /// <summary>Forgets the key and its licence binding; the revision keeps counting.</summary>
    public void ClearLocked()
    {
        RequireLock();
        var state = current ?? Load();
        state.Key = null;
        state.Owner = null;
        state.PendingOwner = null;
        // Bumping the revision makes any refresh snapshot taken before the clear stale.
        state.Revision++;
        Save(state);
    }

    public void Save(State state)
    {
        RequireLock();
        // Only the raw credential is stored; its masked form and key id are derived again by Parse
        // on load.
        var stored = new Stored(state.Key?.Credential, state.Revision, state.Owner, state.PendingOwner);
        LicenseStore.AtomicWrite(path, JsonSerializer.Serialize(stored, Json), restrictToken: true);
        current = state;
    }

    /// <summary>Runs <paramref name="action"/> on the current state under the store lock (shared lock for reads).</summary>
    public T Locked<T>(Func<State, T> action, bool shared = false)
    {
        lock (sync)
        {
            FileStream? fileLock = null;
            // The outermost call's shared flag sets the lock-file mode for the whole nesting.
            if (depth == 0) fileLock = AcquireFileLock(shared);
            depth++;
            try
            {
                // Reloaded once per outermost call, so writes by other processes are seen.
                if (depth == 1) current = Load();
                return action(current!);
            }
            finally
            {
                depth--;
                // Dropped so the next outermost call reads from disk again.
                if (depth == 0) current = null;
                fileLock?.Dispose();
            }
        }
    }

    private void RequireLock()
    {
        // Save and ClearLocked must run inside Locked on the calling thread.
        if (depth == 0 || !Monitor.IsEntered(sync)) throw new InvalidOperationException("Customer key changes require the store lock.");
    }

    private FileStream AcquireFileLock(bool shared)
    {
        Directory.CreateDirectory(directory);
        // Conflicting opens throw IOException. They are retried every 25 ms for 10 s, after which
        // the IOException propagates.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (true)
        {
            try
            {
                return new FileStream(Path.Combine(directory, LockFileName), FileMode.OpenOrCreate,
                    shared ? FileAccess.Read : FileAccess.ReadWrite, shared ? FileShare.Read : FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(25);
            }
        }
    }

    private State Load()
    {
        var raw = LicenseStore.ReadSharedText(path);
        // Blank text yields a fresh state with revision 0.
        if (string.IsNullOrWhiteSpace(raw)) return new State();
        Stored? stored;
        try { stored = JsonSerializer.Deserialize<Stored>(raw, Json); }
        catch (JsonException exception) { throw new IOException("The saved customer key is unreadable.", exception); }
        // Covers a file holding the JSON literal null.
        if (stored is null) return new State();
        CustomerKey? key = null;
        if (!string.IsNullOrWhiteSpace(stored.Key))
        {
            try { key = CustomerKey.Parse(stored.Key); }
            catch (ArgumentException exception) { throw new IOException("The saved customer key is invalid.", exception); }
        }
        return new State { Key = key, Revision = stored.Revision, Owner = stored.Owner, PendingOwner = stored.PendingOwner };
    }

    private sealed record Stored(
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("revision")] long Revision,
        [property: JsonPropertyName("owner")] Owner? Owner,
        [property: JsonPropertyName("pendingOwner")] Owner? PendingOwner);
}
