/*
 * Keeps one checkpoint file per room in a temporary directory that belongs to this instance alone,
 * and enforces three limits: a size cap per upload, a total disk budget, and a cap on how many
 * uploads write at once. StoreAsync streams the upload into a temporary file, reserving budget as
 * bytes arrive, then renames the file over the room's blob. Delete (also subscribed to the
 * bridge's RoomRemoved) and Dispose cancel an in-flight upload through its Upload record. _sizes,
 * _uploads, _total and _reserved change only under _gate, and disposal leaves the directory for
 * the last finishing upload to remove.
 */
namespace dalnebex.Connect;

/// <summary>Stores one per-room checkpoint blob on disk.</summary>
public sealed class MultiuserBlobStore : IDisposable
{
    /// <summary>
    /// Shared between StoreAsync and Cancel. Setting Removed makes the writer's next locked check
    /// throw. Reserved is this upload's share of _reserved, zeroed once released so it is never
    /// subtracted twice.
    /// </summary>
    private sealed class Upload(string temporary, CancellationTokenSource stop)
    {
        public string Temporary { get; } = temporary;
        public CancellationTokenSource Stop { get; } = stop;
        /// <summary>
        /// Volatile because the catch filter in StoreAsync reads it outside _gate.
        /// </summary>
        public volatile bool Removed;
        public long Reserved;
    }

    private readonly SemaphoreSlim _writers;
    /// <summary>
    /// Committed byte size of each room whose blob file exists; these values sum to _total.
    /// </summary>
    private readonly Dictionary<string, long> _sizes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Upload> _uploads = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly MultiuserRelayBridge _bridge;
    private readonly MultiuserRelayOptions _options;
    private readonly string _directory;
    private readonly FileStream _instanceLock;
    /// <summary>
    /// _total counts committed bytes; _reserved counts growth claimed by in-flight uploads but not
    /// yet committed.
    /// </summary>
    private long _total, _reserved;
    /// <summary>
    /// _cleanupReady tells the last upload to finish after Dispose that it must remove the
    /// directory.
    /// </summary>
    private bool _disposed, _cleanupReady;

    public MultiuserBlobStore(MultiuserRelayBridge bridge, MultiuserRelayOptions options)
    {
        _bridge = bridge;
        _options = options;
        // Each StoreAsync holds one permit from the moment it acquires it until its finally block.
        _writers = new(options.MaxConcurrentBlobUploads, options.MaxConcurrentBlobUploads);
        var root = Path.Combine(Path.GetTempPath(), "climp-blobs");
        // Process id plus a GUID gives each instance its own directory.
        _directory = Path.Combine(root, $"{Environment.ProcessId}-{Guid.NewGuid():D}");
        Directory.CreateDirectory(_directory);
        // This exclusive handle stays open for the store's lifetime and marks the directory as
        // live to other instances.
        _instanceLock = new(Path.Combine(_directory, ".instance.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        RemoveAbandonedInstances(root);
        _bridge.RoomRemoved += Delete;
    }

    private void RemoveAbandonedInstances(string root)
    {
        foreach (var instance in Directory.EnumerateDirectories(root))
        {
            if (instance == _directory) continue;
            try
            {
                // Opening another instance's lock exclusively succeeds only if no live store holds
                // it. A missing lock file or a held one throws, and that directory is left alone.
                using (new FileStream(Path.Combine(instance, ".instance.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                Directory.Delete(instance, recursive: true);
            }
            catch (Exception) { }
        }
    }

    public async Task StoreAsync(string roomId, Stream source, long maxBytes, CancellationToken ct)
    {
        Validate(roomId);
        var temporary = Path.Combine(_directory, $"{roomId}.{Guid.NewGuid():N}.tmp");
        // A linked source lets Cancel stop this upload without touching the caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var upload = new Upload(temporary, stop);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second concurrent upload for the same room fails here, before it takes a permit.
            if (!_uploads.TryAdd(roomId, upload)) throw new MultiuserBlobConflictException();
        }
        var acquired = false;
        try
        {
            // WaitAsync returns false on timeout, which is reported as busy; cancellation throws
            // instead.
            acquired = await _writers.WaitAsync(_options.BlobUploadWait, stop.Token);
            if (!acquired) throw new MultiuserBlobBusyException();
            long bytes = 0;
            FileStream destinationStream;
            lock (_gate)
            {
                if (upload.Removed) throw new MultiuserBlobRoomRemovedException();
                // Creating the file under the lock orders it with Cancel. FileShare.Delete lets
                // Cancel delete the file while this stream holds it.
                destinationStream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            }
            await using (destinationStream)
            {
                var destination = destinationStream;
                var buffer = new byte[81920];
                while (true)
                {
                    var count = await source.ReadAsync(buffer, stop.Token);
                    if (count == 0) break;
                    // checked turns a wrapped counter into an OverflowException.
                    bytes = checked(bytes + count);
                    // Keep the stricter of the per-room and configured limits.
                    if (bytes > Math.Min(maxBytes, _options.MaxBlobBytes))
                        throw new MultiuserBlobLimitException(413);
                    lock (_gate)
                    {
                        if (upload.Removed) throw new MultiuserBlobRoomRemovedException();
                        // Only growth beyond the room's committed size needs budget. For example,
                        // existing 100 MB, 130 MB read so far and 20 MB already reserved gives
                        // replaced 30 and requiredReserve 10.
                        var replaced = Math.Max(0L, bytes - _sizes.GetValueOrDefault(roomId));
                        var requiredReserve = replaced - upload.Reserved;
                        // Free budget is the cap minus committed and reserved bytes. With a 1024
                        // MB cap, 1000 committed and 20 reserved, only 4 MB is free, so needing 10
                        // MB throws 507.
                        if (requiredReserve > _options.MaxTotalBlobBytes - _total - _reserved)
                            throw new MultiuserBlobLimitException(507);
                        _reserved += requiredReserve;
                        upload.Reserved = replaced;
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, count), stop.Token);
                }
                await destination.FlushAsync(stop.Token);
            }
            // Catches a cancellation that arrives after the last write.
            stop.Token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                if (upload.Removed) throw new MultiuserBlobRoomRemovedException();
                // The Removed check and the move share one locked step, so a removed room never
                // regains a file. Overwrite replaces the previous checkpoint, and _total shifts by
                // the difference: an old 100 MB replaced by 80 MB lowers it by 20 MB.
                File.Move(temporary, PathFor(roomId), overwrite: true);
                _total += bytes - _sizes.GetValueOrDefault(roomId);
                _sizes[roomId] = bytes;
                _reserved -= upload.Reserved;
                upload.Reserved = 0;
            }
        }
        catch (Exception) when (upload.Removed)
        {
            // After Cancel, any failure (cancellation, I/O on the deleted file) is reported
            // uniformly as room removed.
            throw new MultiuserBlobRoomRemovedException();
        }
        finally
        {
            try
            {
                lock (_gate)
                {
                    // Releases whatever reservation remains, which is zero after success or
                    // Cancel. The temporary file is deleted only if it was not moved.
                    _uploads.Remove(roomId);
                    _reserved -= upload.Reserved;
                    File.Delete(temporary);
                    // Final disposal waits for the last aborted writer's cleanup.
                    if (_cleanupReady && _uploads.Count == 0)
                        RemoveOwnDirectory();
                }
            }
            finally
            {
                // The permit is returned in an inner finally, so it is released even if cleanup
                // throws.
                if (acquired) _writers.Release();
            }
        }
    }

    /// <summary>
    /// Returns null when the room has no committed blob. FileShare.Delete lets Delete remove the
    /// file while readers hold it open.
    /// </summary>
    public Stream? OpenRead(string roomId)
    {
        Validate(roomId);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _sizes.ContainsKey(roomId) ? new FileStream(PathFor(roomId), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan) : null;
        }
    }

    /// <summary>
    /// Cancels the room's in-flight upload before removing its committed file and subtracting its
    /// size from _total.
    /// </summary>
    public void Delete(string roomId)
    {
        Validate(roomId);
        lock (_gate)
        {
            if (_uploads.TryGetValue(roomId, out var upload)) Cancel(upload);
            if (_sizes.Remove(roomId, out var size))
            {
                File.Delete(PathFor(roomId));
                _total -= size;
            }
        }
    }

    /// <summary>
    /// Callers hold _gate. The reservation is released at once and zeroed, and cancelling the token
    /// wakes a pending read or write.
    /// </summary>
    private void Cancel(Upload upload)
    {
        upload.Removed = true;
        File.Delete(upload.Temporary);
        _reserved -= upload.Reserved;
        upload.Reserved = 0;
        upload.Stop.Cancel();
    }

    private string PathFor(string roomId) => Path.Combine(_directory, roomId);

    private static void Validate(string roomId)
    {
        // Exactly six uppercase ASCII letters or digits, such as "AB12CD". With no separators or
        // dots, PathFor stays inside _directory.
        if (roomId.Length != 6 || !roomId.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)))
            throw new ArgumentException("invalid room id", nameof(roomId));
    }

    /// <summary>
    /// A second call returns early. Committed files are deleted and the lock handle is closed, then
    /// its file removed. The directory goes now if no uploads remain, otherwise in the last
    /// upload's finally.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _bridge.RoomRemoved -= Delete;
            // Serialized with all room mutations and in-flight store/delete callbacks.
            foreach (var upload in _uploads.Values.ToArray()) Cancel(upload);
            foreach (var id in _sizes.Keys) File.Delete(PathFor(id));
            _sizes.Clear();
            _total = 0;
            _instanceLock.Dispose();
            // Leaves the directory empty for the non-recursive delete.
            File.Delete(Path.Combine(_directory, ".instance.lock"));
            _cleanupReady = true;
            if (_uploads.Count == 0)
                RemoveOwnDirectory();
        }
    }

    private void RemoveOwnDirectory()
    {
        // Non-recursive, so it succeeds only once every file is gone.
        try { Directory.Delete(_directory); }
        catch (DirectoryNotFoundException) { }
    }
}

/// <summary>Maps oversized or disk-exhausting uploads onto HTTP status codes.</summary>
public sealed partial class MultiuserBlobLimitException : IOException
{
    /// <summary>
    /// 413 when an upload exceeds the size cap, 507 when the total budget is exhausted.
    /// </summary>
    public int StatusCode { get; }
}

/// <summary>Room was removed while its checkpoint was uploading.</summary>
public sealed class MultiuserBlobRoomRemovedException : IOException;

/// <summary>Another upload for the same room is already in flight.</summary>
public sealed class MultiuserBlobConflictException : IOException;

/// <summary>No upload permit became available within the bounded wait.</summary>
public sealed class MultiuserBlobBusyException : IOException;

/// <summary>
/// Limits for the relay.
/// </summary>
public sealed class MultiuserRelayOptions
{
    public int MaxMessageBytes { get; set; } = 2 * 1024 * 1024;
    public int MaxConnectionsPerIp { get; set; } = 20;
    public int MaxHostRoomsPerIp { get; set; } = 5;
    public int JoinRateMax { get; set; } = 10;
    public TimeSpan JoinRateWindow { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan HostGrace { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan EmptyRoomTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public int MaxReliableQueue { get; set; } = 512;
    public int HostRateMax { get; set; } = 5000;
    public int ClientRateMax { get; set; } = 50;
    public int MaxPreJoinMessages { get; set; } = 20;
    public int MaxRooms { get; set; } = 1000;
    public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ZombieTimeout { get; set; } = TimeSpan.FromSeconds(90);
    public int MaxAvatarBytes { get; set; } = 2048;
    public int MaxNameLength { get; set; } = 64;
    public int MaxShortFieldLength { get; set; } = 32;
    public long MaxBlobBytes { get; set; } = 256L * 1024 * 1024;
    public long MaxTotalBlobBytes { get; set; } = 1024L * 1024 * 1024;
    public int MaxConcurrentBlobUploads { get; set; } = 4;
    public TimeSpan BlobUploadWait { get; set; } = TimeSpan.FromSeconds(10);
    public TimeProvider TimeProvider { get; set; } = TimeProvider.System;
}
