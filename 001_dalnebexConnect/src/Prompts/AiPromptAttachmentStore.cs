/*
 * Stages the files attached to AI prompt messages under a root folder, one subfolder per
 * conversation and one per message inside it. One lock guards an in-memory map that records, for
 * each conversation, its owning tab, lease count, pending-delete flag and last-touched time.
 * TryAcquire hands out leases and Release returns them. A delete or shutdown that meets a held
 * lease is finished by the Release that brings the count to zero. BeginUpload takes a lease and
 * returns an AiPromptAttachmentUpload, which writes size-capped files and can remove only its own
 * files until it is committed. CreateLaunch passes the conversation folder and the staged image
 * paths on, and each acquire first sweeps out conversations and untracked folders older than the
 * retention.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using dalnebex.Connect.Api;

namespace dalnebex.Connect.Prompts;

/// <summary>One received attachment of a prompt: inline text, or a file staged on disk.</summary>
internal sealed record AiPromptReceivedAttachment(
    string Name,
    AiPromptAttachmentKind Kind,
    string? Extension,
    long Size,
    string? StagedPath,
    string? InlineText);

/// <summary>The uploaded part is longer than it was declared.</summary>
internal sealed class AiPromptAttachmentTooLargeException : IOException
{
    public AiPromptAttachmentTooLargeException(string message) : base(message) { }
}

/// <summary>An attachment with that id or name is already staged for the message.</summary>
internal sealed class AiPromptAttachmentExistsException : IOException
{
    public AiPromptAttachmentExistsException(string message) : base(message) { }
}

/// <summary>
/// Staging area of AI-prompt attachments: <c>&lt;root&gt;/&lt;conversationId&gt;/&lt;messageId&gt;/&lt;attachmentId&gt;-&lt;safeName&gt;</c>.
/// A conversation belongs to the viewer tab that first used it; it is leased while a run or an
/// upload uses it, and a delete requested meanwhile runs when the last lease is released.
/// Conversations untouched for <see cref="AiPromptOptions.AttachmentRetentionHours"/> are removed.
/// </summary>
internal sealed class AiPromptAttachmentStore
{
    private const string DefaultFolderName = "dalnebex-ai-prompt-attachments";

    /// <summary>
    /// Guards _conversations and every Conversation's fields; directory deletes always run after
    /// the lock is released, so file I/O never holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys are canonical ids from AiPromptAttachmentPolicy.TryCanonicalId, and each key is also
    /// the conversation's folder name under Root.
    /// </summary>
    private readonly Dictionary<string, Conversation> _conversations = new(StringComparer.Ordinal);
    private readonly ILogger<AiPromptAttachmentStore>? _logger;
    private readonly TimeSpan _retention;
    /// <summary>
    /// Volatile because TryAcquire and BeginUpload read it without taking _gate.
    /// </summary>
    private volatile bool _shuttingDown;

    public AiPromptAttachmentStore(IOptions<AiPromptOptions> options, ILogger<AiPromptAttachmentStore>? logger = null)
        : this(options.Value, logger)
    {
    }

    internal AiPromptAttachmentStore(AiPromptOptions options, ILogger<AiPromptAttachmentStore>? logger = null)
    {
        _logger = logger;
        // A blank setting falls back to a fixed folder in the temp directory; a given path is made
        // absolute once, here.
        Root = string.IsNullOrWhiteSpace(options.AttachmentDirectory)
            ? Path.Combine(Path.GetTempPath(), DefaultFolderName)
            : Path.GetFullPath(options.AttachmentDirectory);
        // Clamped to at least one hour: a setting of 0 or -5 gives 1 hour, and 48 gives 48 hours.
        _retention = TimeSpan.FromHours(Math.Max(1, options.AttachmentRetentionHours));
    }

    /// <summary>Folder all conversations are staged under.</summary>
    internal string Root { get; }

    internal bool IsShuttingDown => _shuttingDown;

    /// <summary>Stops new uploads and removes every conversation that no run holds.</summary>
    internal void BeginShutdown()
    {
        // Set before taking the lock, so TryAcquire refuses new leases from here on and Release
        // deletes a still-leased conversation when its count reaches zero.
        _shuttingDown = true;
        List<string> idle;
        lock (_gate)
        {
            // Only unleased conversations are removed here; leased ones stay in the map until
            // their last Release.
            idle = _conversations.Where(static pair => pair.Value.Leases == 0).Select(static pair => pair.Key).ToList();
            foreach (var id in idle)
            {
                _conversations.Remove(id);
            }
        }

        foreach (var id in idle)
        {
            DeleteDirectory(ConversationDirectory(id));
        }
    }

    /// <summary>Leases a conversation for <paramref name="tabId"/>; refused for another tab's conversation or during shutdown.</summary>
    internal AiPromptAcquireResult TryAcquire(string conversationId, string tabId)
    {
        if (_shuttingDown)
        {
            return new AiPromptAcquireResult(null, "attachments are shutting down");
        }

        // The canonical form, not the raw input, becomes the map key and the folder name.
        if (!AiPromptAttachmentPolicy.TryCanonicalId(conversationId, out var id))
        {
            return new AiPromptAcquireResult(null, "invalid conversation");
        }

        // The retention sweep runs on each acquire that passes the shutdown and id checks, before
        // this conversation is looked up.
        PruneExpired();
        lock (_gate)
        {
            if (_conversations.TryGetValue(id, out var conversation))
            {
                // The first tab to acquire an id owns it for as long as the entry lives; any other
                // tab is refused, even while the conversation is idle.
                if (!string.Equals(conversation.TabId, tabId, StringComparison.Ordinal))
                {
                    return new AiPromptAcquireResult(null, "conversation belongs to another tab");
                }

                // No new lease is handed out while a delete is pending, so the count can only fall
                // until the deferred delete runs.
                if (conversation.DeleteRequested)
                {
                    return new AiPromptAcquireResult(null, "conversation is being deleted");
                }
            }
            else
            {
                // An unknown id is created and owned by this tab; that includes an id whose entry
                // was pruned or deleted earlier.
                _conversations[id] = conversation = new Conversation(tabId);
            }

            conversation.Leases++;
            conversation.Touched = DateTimeOffset.UtcNow;
            return new AiPromptAcquireResult(new AiPromptConversationLease(id, tabId), string.Empty);
        }
    }

    /// <summary>Gives a lease back (once); runs a delete that waited for it.</summary>
    internal void Release(AiPromptConversationLease? lease)
    {
        // TryMarkReleased makes a second Release of the same lease a no-op, so one holder cannot
        // lower the count twice.
        if (lease is null || !lease.TryMarkReleased())
        {
            return;
        }

        var delete = false;
        lock (_gate)
        {
            if (_conversations.TryGetValue(lease.ConversationId, out var conversation))
            {
                // Floored at zero.
                conversation.Leases = Math.Max(0, conversation.Leases - 1);
                conversation.Touched = DateTimeOffset.UtcNow;
                // Deferred deletes finish here: a delete requested while leases were held, or a
                // shutdown already begun, completes when the last lease returns.
                if (conversation.Leases == 0 && (conversation.DeleteRequested || _shuttingDown))
                {
                    _conversations.Remove(lease.ConversationId);
                    delete = true;
                }
            }
        }

        if (delete)
        {
            DeleteDirectory(ConversationDirectory(lease.ConversationId));
        }
    }

    /// <summary>Deletes a conversation's files now, or after its last lease when it is in use.</summary>
    internal AiPromptDeleteOutcome RequestDelete(string conversationId, string tabId)
    {
        // An id that does not canonicalize gets the same answer as another tab's conversation.
        if (!AiPromptAttachmentPolicy.TryCanonicalId(conversationId, out var id))
        {
            return AiPromptDeleteOutcome.NotOwned;
        }

        lock (_gate)
        {
            if (_conversations.TryGetValue(id, out var conversation))
            {
                if (!string.Equals(conversation.TabId, tabId, StringComparison.Ordinal))
                {
                    return AiPromptDeleteOutcome.NotOwned;
                }

                // Example: with two leases held this returns Pending, and the second Release then
                // removes the entry and the folder.
                if (conversation.Leases > 0)
                {
                    conversation.DeleteRequested = true;
                    return AiPromptDeleteOutcome.Pending;
                }

                _conversations.Remove(id);
            }
        }

        // For an id with no entry there is no tab check; its folder is deleted if present and
        // Deleted is returned.
        DeleteDirectory(ConversationDirectory(id));
        return AiPromptDeleteOutcome.Deleted;
    }

    /// <summary>Starts staging the attachments of one message under a leased conversation.</summary>
    internal AiPromptAttachmentUpload BeginUpload(AiPromptConversationLease lease, string messageId)
    {
        // Checked again here because the lease may have been taken before shutdown began.
        if (_shuttingDown)
        {
            throw new IOException("attachments are shutting down");
        }

        if (!AiPromptAttachmentPolicy.TryCanonicalId(messageId, out var message))
        {
            throw new InvalidDataException("invalid message id");
        }

        // The folder is not created here; WriteAsync creates it on the first write.
        var directory = Path.Combine(ConversationDirectory(lease.ConversationId), message);
        return new AiPromptAttachmentUpload(directory, _logger);
    }

    /// <summary>What the CLI is given: the conversation folder (read access) and the staged images.</summary>
    internal AiPromptAttachmentLaunch CreateLaunch(AiPromptConversationLease? lease, IReadOnlyList<AiPromptReceivedAttachment> received)
    {
        // Returns None with no lease, or when no attachment was staged (all inline text); an empty
        // list also gives None, since All is true for it.
        if (lease is null || received.All(static item => item.StagedPath is null))
        {
            return AiPromptAttachmentLaunch.None;
        }

        var images = received
            .Where(static item => item.Kind == AiPromptAttachmentKind.Image && item.StagedPath is not null)
            .Select(static item => item.StagedPath!)
            .ToList();
        // The whole conversation folder is handed over, so staged files of earlier messages of
        // that conversation are included; images are additionally listed one by one.
        return new AiPromptAttachmentLaunch(ConversationDirectory(lease.ConversationId), images);
    }

    internal string ConversationDirectory(string conversationId) => Path.Combine(Root, conversationId);

    private void PruneExpired()
    {
        // With a 24-hour retention, anything last touched more than 24 hours before now qualifies.
        var cutoff = DateTimeOffset.UtcNow - _retention;
        List<string> expired;
        lock (_gate)
        {
            // Touched is set at creation and on each acquire and release, and a leased
            // conversation is never expired however old it is.
            expired = _conversations
                .Where(pair => pair.Value.Leases == 0 && pair.Value.Touched < cutoff)
                .Select(static pair => pair.Key)
                .ToList();
            foreach (var id in expired)
            {
                _conversations.Remove(id);
            }
        }

        foreach (var id in expired)
        {
            DeleteDirectory(ConversationDirectory(id));
        }

        // Folders left from an earlier process run (not tracked in memory).
        try
        {
            // Second pass over the disk: folders under Root with no map entry are judged by their
            // last write time, not by Touched.
            if (!Directory.Exists(Root))
            {
                return;
            }

            foreach (var directory in Directory.EnumerateDirectories(Root))
            {
                var name = Path.GetFileName(directory);
                bool tracked;
                // Checked against the map one folder at a time, so the lock is not held for the
                // whole enumeration.
                lock (_gate)
                {
                    tracked = _conversations.ContainsKey(name);
                }

                if (!tracked && Directory.GetLastWriteTimeUtc(directory) < cutoff.UtcDateTime)
                {
                    DeleteDirectory(directory);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed sweep is logged at debug level only, and the acquire goes on.
            _logger?.LogDebug(ex, "AI prompt attachment retention sweep failed");
        }
    }

    /// <summary>
    /// Best effort: a missing folder is skipped, and I/O or permission errors are logged as
    /// warnings, not thrown.
    /// </summary>
    private void DeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Could not remove AI prompt attachments in {Directory}", directory);
        }
    }

    /// <summary>
    /// Per-conversation state; all of it is read and changed under _gate.
    /// </summary>
    private sealed class Conversation(string tabId)
    {
        internal string TabId { get; } = tabId;
        internal int Leases { get; set; }
        internal bool DeleteRequested { get; set; }
        internal DateTimeOffset Touched { get; set; } = DateTimeOffset.UtcNow;
    }
}

/// <summary>
/// The files one message stages. Until <see cref="Commit"/>, <see cref="Rollback"/> removes
/// exactly the files this upload created.
/// </summary>
internal sealed class AiPromptAttachmentUpload
{
    private readonly string _directory;
    private readonly ILogger? _logger;
    /// <summary>
    /// Paths this upload created; guarded by locking the list itself so concurrent writes can
    /// record their files.
    /// </summary>
    private readonly List<string> _created = new();
    private bool _committed;

    internal AiPromptAttachmentUpload(string directory, ILogger? logger)
    {
        _directory = directory;
        _logger = logger;
    }

    internal IReadOnlyList<string> Created
    {
        // Returns a copy taken under the lock.
        get { lock (_created) return _created.ToList(); }
    }

    /// <summary>
    /// Copies at most <paramref name="declaredSize"/> bytes of <paramref name="content"/> into a
    /// new file; more bytes than declared throw <see cref="AiPromptAttachmentTooLargeException"/>.
    /// Returns the path and the number of bytes written.
    /// </summary>
    internal async Task<(string Path, long Length)> WriteAsync(
        string attachmentId, string safeName, Stream content, long declaredSize, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, attachmentId + "-" + safeName);
        FileStream file;
        try
        {
            // CreateNew fails when the file already exists, so an existing staged file is never
            // overwritten; the handle is opened for asynchronous I/O with a 16 KiB buffer.
            file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // An IOException while the file exists is reported as a duplicate; any other open
            // failure propagates unchanged.
            throw new AiPromptAttachmentExistsException("attachment already staged: " + safeName);
        }

        lock (_created)
        {
            // Recorded before any bytes are copied, so Rollback also removes a partly written or
            // rejected file.
            _created.Add(path);
        }

        long written = 0;
        await using (file.ConfigureAwait(false))
        {
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await content.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // Checked before each chunk is written. Example: declared 20000, first read 16384
                // is written, second read 16384 gives 32768 > 20000 and throws, leaving a
                // 16384-byte file listed for Rollback.
                if (written + read > declaredSize)
                {
                    throw new AiPromptAttachmentTooLargeException("attachment is larger than declared: " + safeName);
                }

                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                written += read;
            }
        }

        // A stream shorter than declared is not rejected here; the caller gets the actual byte
        // count.
        return (path, written);
    }

    /// <summary>
    /// After Commit, Rollback does nothing, and the files stay until their conversation folder is
    /// deleted.
    /// </summary>
    internal void Commit() => _committed = true;

    internal void Rollback()
    {
        if (_committed)
        {
            return;
        }

        List<string> created;
        lock (_created)
        {
            // Snapshot and clear under the lock, so a second Rollback has nothing left to delete.
            created = _created.ToList();
            _created.Clear();
        }

        foreach (var path in created)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning(ex, "Could not remove staged attachment {Path}", path);
            }
        }

        try
        {
            // The message folder is removed only when empty, so anything else still in it keeps
            // it.
            if (Directory.Exists(_directory) && !Directory.EnumerateFileSystemEntries(_directory).Any())
            {
                Directory.Delete(_directory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogDebug(ex, "Could not remove empty attachment folder {Directory}", _directory);
        }
    }
}
