/*
 * Streams an HTTP artifact into a staging folder and reports how the download ended. DownloadAsync
 * checks the URL and picks a file name through SafeFileName. It then copies the response body into
 * a ".download" temporary file, reporting progress at intervals, and renames that file to its
 * final name. A failed HTTP status, a request error or a file-system error comes back as a result
 * with a reason and no path, while cancellation is rethrown. In each exception path TryDelete
 * first removes the partial temporary file.
 */
using System.Buffers;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Update;

/// <summary>
/// Streams one release artifact into the update staging folder.
///
/// The download is a pure staging step: it never touches the running executable.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>
    /// The same 128 KiB size is used for the FileStream's internal buffer and for the copy buffer.
    /// </summary>
    private const int BufferSize = 128 * 1024;
    private readonly HttpClient httpClient;
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    public UpdateDownloader(HttpClient httpClient, Microsoft.Extensions.Logging.ILogger logger)
    {
        this.httpClient = httpClient;
        this.logger = logger;
    }

    public async Task<UpdateDownloadResult> DownloadAsync(
        UpdateCandidate candidate,
        string targetDirectory,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Relative or malformed URLs fail here, before any folder or file is created.
        if (!Uri.TryCreate(candidate.Url, UriKind.Absolute, out Uri? uri))
        {
            return new UpdateDownloadResult(null, "the license returned no download URL");
        }

        Directory.CreateDirectory(targetDirectory);
        string fileName = SafeFileName(uri, candidate);
        string finalPath = Path.Combine(targetDirectory, fileName);
        // The body goes to a sibling file with a ".download" suffix, so finalPath appears only
        // once the copy has finished. For example, "app.exe" is written as "app.exe.download".
        string temporaryPath = finalPath + ".download";

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the buffer rather than loaded into memory first.
            using var response = await httpClient.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Download failed for {Url}: HTTP {Status}", uri, (int)response.StatusCode);
                return new UpdateDownloadResult(null, UpdateMessages.DownloadFailed);
            }

            // ContentLength is null when the server sends no length, and Fraction then stays null
            // until the final report.
            long? total = response.Content.Headers.ContentLength;
            progress?.Report(new UpdateDownloadProgress(0, total));

            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                // One buffer is reused for every read; only its first "read" bytes are valid on
                // each pass.
                byte[] buffer = new byte[BufferSize];
                long received = 0;
                long lastReport = 0;

                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;

                    // Throttle progress callbacks to one per mebibyte, plus the last chunk.
                    if (received - lastReport >= 1024 * 1024 || (total.HasValue && received == total.Value))
                    {
                        // With full 128 KiB reads, the eighth read reaches 1024 KiB and triggers a
                        // report, the sixteenth triggers the next one, and so on.
                        lastReport = received;
                        progress?.Report(new UpdateDownloadProgress(received, total));
                    }
                }

                await destination.FlushAsync(cancellationToken);
                // A missing total is replaced by the received count, so Fraction reaches 1
                // whenever any bytes arrived.
                progress?.Report(new UpdateDownloadProgress(received, total ?? received));
            }

            // File.Move without the overwrite flag throws if the destination exists, so an earlier
            // copy is removed first.
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(temporaryPath, finalPath);
            return new UpdateDownloadResult(finalPath, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not turned into a result. It propagates to the caller after the
            // partial file is removed.
            TryDelete(temporaryPath);
            throw;
        }
        catch (HttpRequestException ex)
        {
            TryDelete(temporaryPath);
            logger.LogWarning(ex, "Download failed for {Url}", uri);
            return new UpdateDownloadResult(null, UpdateMessages.DownloadFailed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Access or I/O errors while writing, deleting or moving inside the try block are all
            // reported as folders not being writable.
            TryDelete(temporaryPath);
            logger.LogWarning(ex, "Could not stage download at {Path}", temporaryPath);
            return new UpdateDownloadResult(null, UpdateMessages.FoldersNotWritable);
        }
    }

    /// <summary>
    /// Takes the file name from the artifact URL; when that name is unusable, builds
    /// one from the candidate's version and build.
    /// </summary>
    internal static string SafeFileName(Uri uri, UpdateCandidate candidate)
    {
        // AbsolutePath leaves out the query and fragment, so ".../files/app.exe?token=x" yields
        // "app.exe". A path ending in "/" yields an empty name and falls through to the built
        // name.
        string urlName = Path.GetFileName(uri.AbsolutePath);
        bool safe = !string.IsNullOrWhiteSpace(urlName)
            && urlName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && urlName != "." && urlName != "..";

        if (safe)
        {
            return urlName;
        }

        // Semver "1.2.0" with Build 42 gives "dalnebex-Connect-1.2.0+42.exe". Without a build the
        // result is "dalnebex-Connect-1.2.0.exe". Any spaces become underscores.
        string build = candidate.Build is int buildNumber ? $"+{buildNumber}" : string.Empty;
        return $"dalnebex-Connect-{candidate.Semver}{build}.exe".Replace(' ', '_');
    }

    /// <summary>
    /// Cleanup failures of these two types are only logged, so they do not replace the result being
    /// returned or the exception being rethrown.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "Could not delete {Path}", path);
        }
    }
}
