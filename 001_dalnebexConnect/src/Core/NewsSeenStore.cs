/*
 * Keeps a JSON list of news IDs that have been marked seen, bounded to the last MaxPersistedIds
 * entries, in a sidecar file. Callers first pass the IDs of the current delivery to
 * RememberKnownIdsAndGetSeenAsync, which records them in memory and returns the stored seen IDs
 * that are still known. MarkSeenAsync can only add IDs recorded that way. Both public methods take
 * the same semaphore and do read, modify and write in one step. File access goes through
 * INewsSeenFileAccess, and read or write failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Core;

/// <summary>
/// Speichert die IDs gesehener News in einer JSON-Sidecar-Datei im Datenverzeichnis.
/// Es werden höchstens <see cref="MaxPersistedIds"/> IDs gehalten.
/// </summary>
public sealed class NewsSeenStore
{
  internal const int MaxPersistedIds = 200;
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
  private readonly string filePath;
  private readonly INewsSeenFileAccess fileAccess;
  /// <summary>
  /// Lets only one public call at a time do read, modify and write. This keeps concurrent
  /// MarkSeenAsync calls from losing each other's additions and guards the non-thread-safe knownIds
  /// set.
  /// </summary>
  private readonly SemaphoreSlim semaphore = new(1, 1);
  /// <summary>
  /// Lives only in memory and only grows. After a restart it holds just the IDs delivered since
  /// start, so stored IDs are dropped until they are delivered again.
  /// </summary>
  private readonly HashSet<string> knownIds = new(StringComparer.Ordinal);
  private readonly ILogger<NewsSeenStore> logger;

  public string FilePath => filePath;

  public NewsSeenStore(ILogger<NewsSeenStore> logger, string dataDirectory)
      : this(logger, dataDirectory, new PhysicalNewsSeenFileAccess())
  {
  }

  internal NewsSeenStore(ILogger<NewsSeenStore> logger, string dataDirectory, INewsSeenFileAccess fileAccess)
  {
    this.logger = logger;
    this.fileAccess = fileAccess;
    filePath = Path.Combine(dataDirectory, "news-seen-ids.json");
  }

  /// <summary>
  /// Registriert die gelieferten IDs als bekannt und liefert die gespeicherten,
  /// gesehenen IDs. Eine unlesbare Datei ergibt eine leere Menge und wird neu geschrieben.
  /// </summary>
  public async Task<IReadOnlySet<string>> RememberKnownIdsAndGetSeenAsync(
      IEnumerable<string> deliveredIds,
      CancellationToken cancellationToken = default)
  {
    await semaphore.WaitAsync(cancellationToken);
    try
    {
      var read = await ReadSeenAsync(cancellationToken);
      // Delivered IDs are added before Normalize runs, so stored IDs that appear in this delivery
      // survive filtering.
      foreach (var id in deliveredIds)
      {
        knownIds.Add(id);
      }

      var normalized = Normalize(read.Ids);
      // Rewrites the file when it could not be read, or when filtering removed undelivered IDs or
      // trimmed to the cap. A missing file reads as empty and needs no write.
      if (read.RequiresSelfHeal || !normalized.SequenceEqual(read.Ids, StringComparer.Ordinal))
      {
        await WriteSeenAsync(normalized, cancellationToken);
      }

      return normalized.ToHashSet(StringComparer.Ordinal);
    }
    finally
    {
      semaphore.Release();
    }
  }

  /// <summary>
  /// Markiert bekannte IDs als gesehen; IDs, die nie geliefert wurden, werden ignoriert.
  /// </summary>
  public async Task MarkSeenAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
  {
    await semaphore.WaitAsync(cancellationToken);
    try
    {
      var read = await ReadSeenAsync(cancellationToken);
      var stored = Normalize(read.Ids);
      var storedSet = stored.ToHashSet(StringComparer.Ordinal);
      foreach (var id in ids)
      {
        // An ID counts only if it was delivered earlier and is not stored yet. Unknown and
        // duplicate IDs leave the list unchanged.
        if (knownIds.Contains(id) && storedSet.Add(id))
        {
          stored.Add(id);
        }
      }

      // Trims the oldest entries from the front. For example, 200 stored plus 3 new gives 203
      // entries, so the first 3 are removed.
      if (stored.Count > MaxPersistedIds)
      {
        stored.RemoveRange(0, stored.Count - MaxPersistedIds);
      }

      // Written on every call, even when nothing was added.
      await WriteSeenAsync(stored, cancellationToken);
    }
    finally
    {
      semaphore.Release();
    }
  }

  /// <summary>
  /// Keeps the first occurrence of each known ID in stored order, then keeps the newest
  /// MaxPersistedIds. For example, [a, x, a, b] with a and b known gives [a, b].
  /// </summary>
  private List<string> Normalize(IEnumerable<string> ids)
  {
    var normalized = new List<string>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var id in ids)
    {
      if (knownIds.Contains(id) && seen.Add(id))
      {
        normalized.Add(id);
      }
    }

    if (normalized.Count > MaxPersistedIds)
    {
      normalized.RemoveRange(0, normalized.Count - MaxPersistedIds);
    }

    return normalized;
  }

  private async Task<ReadResult> ReadSeenAsync(CancellationToken cancellationToken)
  {
    try
    {
      if (!fileAccess.Exists(filePath))
      {
        return new ReadResult([], false);
      }

      string json = await fileAccess.ReadAllTextAsync(filePath, cancellationToken);
      string[]? ids = JsonSerializer.Deserialize<string[]>(json, JsonOptions);
      // A JSON null or any null or empty entry makes the whole file invalid. It is handled like a
      // parse error below and triggers a rewrite.
      if (ids == null || ids.Any(static id => string.IsNullOrEmpty(id)))
      {
        throw new JsonException("Invalid seen-IDs structure in news sidecar.");
      }

      return new ReadResult(ids.Distinct(StringComparer.Ordinal).ToList(), false);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
    {
      logger.LogWarning(exception, "Could not load news seen-IDs sidecar from {FilePath}; new-news flags default to fresh.", filePath);
      return new ReadResult([], true);
    }
  }

  private async Task WriteSeenAsync(IReadOnlyList<string> ids, CancellationToken cancellationToken)
  {
    // Writes to a temporary file and then moves it over the target with overwrite, so the target
    // is replaced in one move.
    string temporaryPath = filePath + ".tmp";
    try
    {
      fileAccess.CreateDirectory(Path.GetDirectoryName(filePath)!);
      string json = JsonSerializer.Serialize(ids, JsonOptions);
      await fileAccess.WriteAllTextAsync(temporaryPath, json, cancellationToken);
      fileAccess.Move(temporaryPath, filePath, overwrite: true);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
    {
      logger.LogWarning(exception, "Could not persist news seen-IDs sidecar to {FilePath}; seen-state may refresh on next start.", filePath);
    }
  }

  private sealed record ReadResult(List<string> Ids, bool RequiresSelfHeal);
}

internal sealed class PhysicalNewsSeenFileAccess : INewsSeenFileAccess
{
  /// <summary>
  /// Writes UTF-8 without a byte order mark.
  /// </summary>
  private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

  public bool Exists(string path) => File.Exists(path);
  public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken) =>
      File.ReadAllTextAsync(path, cancellationToken);
  public void CreateDirectory(string path) => Directory.CreateDirectory(path);
  public Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken) =>
      File.WriteAllTextAsync(path, contents, Utf8WithoutBom, cancellationToken);
  public void Move(string sourcePath, string destinationPath, bool overwrite) =>
      File.Move(sourcePath, destinationPath, overwrite);
}
