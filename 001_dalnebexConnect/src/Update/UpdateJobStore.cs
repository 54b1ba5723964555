/*
 * Persists a single UpdateJob as indented web-style JSON at one file path. A one-slot semaphore
 * serializes reads, writes and deletes made through this instance. Writes build a sibling .tmp
 * file, flush it to disk and then swap it over the job file, so the file is replaced whole rather
 * than rewritten in place. Read and delete failures of the listed kinds are logged: a failed read
 * returns null and a failed delete leaves the file.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Update;

public sealed class UpdateJobStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ILogger<UpdateJobStore> logger;
    private readonly SemaphoreSlim gate = new(1, 1);

    public UpdateJobStore(ILogger<UpdateJobStore> logger, string filePath)
    {
        this.logger = logger;
        // Resolved once against the current directory at construction, so the .tmp path and
        // directory derived later use the same absolute location.
        FilePath = Path.GetFullPath(filePath);
    }

    public string FilePath { get; }

    public async Task<UpdateJob?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            // Sharing ReadWrite and Delete lets another process write, replace or delete the file
            // while this read is open.
            await using var stream = new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                4096,
                useAsync: true);
            // A file holding the JSON literal null also yields null here.
            return await JsonSerializer.DeserializeAsync<UpdateJob>(stream, JsonOptions, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            logger.LogWarning(ex, "Could not read update job file {Path}", FilePath);
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task WriteAsync(UpdateJob job, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The temporary file sits beside the target so the swap stays within one directory.
            string temporaryPath = FilePath + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(job, JsonOptions));
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // FlushAsync empties only the stream's buffer; Flush(true) also asks the OS to
                // commit the bytes to disk before the swap.
                stream.Flush(flushToDisk: true);
            }

            await ReplaceWithRetryAsync(temporaryPath, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ReplaceWithRetryAsync(string temporaryPath, CancellationToken cancellationToken)
    {
        // Tries up to five times. After IOException on attempts 1 to 4 it waits 20, 40, 60 and
        // then 80 ms. A fifth failure, or any other exception, propagates to WriteAsync.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // Passing null as the backup path means no backup copy of the old job file is
                    // kept.
                    File.Replace(temporaryPath, FilePath, null);
                    return;
                }

                // When no job file exists yet, Replace cannot be used and a plain move puts the
                // new file in place.
                File.Move(temporaryPath, FilePath);
                return;
            }
            catch (IOException) when (attempt < 5)
            {
                await Task.Delay(20 * attempt, cancellationToken);
            }
        }
    }

    public void Delete()
    {
        // Waits synchronously, unlike ReadAsync and WriteAsync, and blocks the calling thread
        // while a read or write holds the gate.
        gate.Wait();
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not delete update job file {Path}", FilePath);
        }
        finally
        {
            gate.Release();
        }
    }
}
