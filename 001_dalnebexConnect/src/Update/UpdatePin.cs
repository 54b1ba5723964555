using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Update;

/// <summary>
/// Projection layer for the human-owned bootstrapper pin.
/// </summary>
public static class UpdatePin
{
    private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Reads the pin text. Missing, locked, ACL-denied, or unreadable files collapse to null.
    /// </summary>
    public static string ReadRaw(string pinPath)
    {
        if (string.IsNullOrWhiteSpace(pinPath) || !File.Exists(pinPath))
        {
            return null;
        }

        try
        {
            // The file can vanish between the Exists check and the read. FileNotFoundException is
            // an IOException, so that case also yields null.
            return File.ReadAllText(pinPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Projects a selected update into the canonical pin while retaining unknown human-owned properties.
    /// </summary>
    public static string Project(string currentRaw, UpdateCandidate candidate)
    {
        JsonObject root;
        if (string.IsNullOrWhiteSpace(currentRaw))
        {
            root = [];
        }
        else
        {
            try
            {
                // Valid JSON that is not an object, such as an array or a number, yields null
                // rather than replacing the pin's shape.
                if (JsonNode.Parse(currentRaw) is not JsonObject existing)
                {
                    return null;
                }

                root = existing;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Only these four keys are overwritten. Other properties keep their values and positions,
        // and new keys are appended.
        root["channel"] = candidate.Channel;
        root["semver"] = candidate.Semver;
        root["url"] = ImmutableArtifactUrl(candidate);
        root["sha256"] = candidate.Sha256.ToLowerInvariant();

        // WillChange compares this text ordinally. Indentation or newline differences therefore
        // count as a change even when the values match.
        return root.ToJsonString(WriteOptions) + Environment.NewLine;
    }

    /// <summary>
    /// Pins release assets to their version-specific path when the advertised URL is not already under it.
    /// </summary>
    public static string ImmutableArtifactUrl(UpdateCandidate candidate)
    {
        if (!Uri.TryCreate(candidate.Url, UriKind.Absolute, out Uri uri))
        {
            return candidate.Url;
        }

        if (uri.AbsolutePath.Contains("/releases/", StringComparison.Ordinal))
        {
            return candidate.Url;
        }

        string immutableFile = $"rv-connect_{candidate.Semver}_{candidate.Build}-win-x64.exe";
        return new Uri(uri, $"releases/{immutableFile}").ToString();
    }

    /// <summary>
    /// Writes through a temporary file in the pin folder: flush the temp file, then replace it.
    /// A move is used when the destination is missing, and false means the write failed.
    /// </summary>
    public static bool TryWrite(string pinPath, string content)
    {
        if (string.IsNullOrWhiteSpace(pinPath))
        {
            return false;
        }

        // The temporary file sits beside the pin, so Replace or Move stays on the same volume.
        string temporaryPath = pinPath + ".tmp";
        try
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(pinPath));
            Directory.CreateDirectory(directory);

            byte[] bytes = Encoding.UTF8.GetBytes(content);
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Data reaches disk before the swap, so the pin path never exposes partially
                // written content.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(pinPath))
            {
                // File.Replace requires an existing destination, which is why a missing pin takes
                // the Move branch.
                File.Replace(temporaryPath, pinPath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, pinPath);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Cleanup is best effort. A failure here is swallowed so the result stays false.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Reports whether the projected pin differs from the current raw text.
    /// </summary>
    public static bool WillChange(string pinPath, UpdateCandidate candidate)
    {
        string current = ReadRaw(pinPath);
        if (current is null)
        {
            // A missing or unreadable pin reports no change.
            return false;
        }

        string projected = Project(current, candidate);
        return projected is not null && !string.Equals(projected, current, StringComparison.Ordinal);
    }
}
