using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Delivery;

/// <summary>Link-free, name-checked file operations of the customer delivery sync.</summary>
public static class DeliveryPaths
{
    /// <summary>
    /// On Unix GetInvalidFileNameChars holds only '\0' and '/', so the explicit list makes the same
    /// names invalid on every platform.
    /// </summary>
    private static readonly char[] InvalidNameCharacters = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

    /// <summary>Throws when the path, an existing ancestor or (for a directory) anything below it is a link or reparse point.</summary>
    public static void NoLinks(string path)
    {
        var full = Path.GetFullPath(path);
        // Walks from the full path up to the root; GetDirectoryName returns null at the root,
        // which ends the loop.
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if (info.Exists || Directory.Exists(current))
            {
                // FileInfo.Exists is false for a directory, so directories are checked through
                // DirectoryInfo.
                FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : info;
                if (entry.LinkTarget is not null || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Delivery paths must not contain links: " + current);
            }
        }
        // Only a directory has entries below it; a missing path passes once its existing ancestors
        // are link-free.
        if (!Directory.Exists(full)) return;
        // AttributesToSkip = 0 also visits hidden and system entries, which the default options
        // skip. IgnoreInaccessible = false makes an unreadable folder throw instead of being
        // passed over.
        foreach (var entry in new DirectoryInfo(full).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false }))
        {
            if (entry.LinkTarget is not null || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Delivery paths must not contain links: " + entry.FullName);
        }
    }

    /// <summary>A project name: one plain path segment.</summary>
    public static string Name(string name)
    {
        // Also rejects surrounding whitespace, any leading dot and names over 128 characters; "
        // plant", "plant " and ".cfg" all throw.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name is "." or ".." || name.StartsWith('.')
            || name.IndexOfAny(InvalidNameCharacters) >= 0 || name.Length > 128)
            throw new IOException("Invalid delivery project name.");
        return name;
    }

    /// <summary>A top-level entry of the target: one plain segment, not a sync or Git entry.</summary>
    public static string Leaf(string name)
    {
        // Unlike Name, a leading dot is allowed here, but ".rv-sync*" and ".git" are not,
        // case-insensitively, so ".GIT" throws too.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(InvalidNameCharacters) >= 0
            || name.StartsWith(".rv-sync", StringComparison.OrdinalIgnoreCase) || name.Equals(".git", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid delivery entry name.");
        return name;
    }

    /// <summary>All files below <paramref name="root"/>, in ordinal order.</summary>
    public static IEnumerable<string> Files(string root) =>
        Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .Order(StringComparer.Ordinal)
            .ToArray();

    public static void Copy(string source, string destination)
    {
        // Link check first, so a copy never follows a link outside the source tree.
        NoLinks(source);
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            // overwrite: false makes an existing destination file throw IOException instead of
            // being replaced.
            File.Copy(source, destination, overwrite: false);
            return;
        }
        if (!Directory.Exists(source)) throw new IOException("Delivery source is missing: " + source);
        Directory.CreateDirectory(destination);
        // Directories are created first so empty directories are carried over too.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Files(source))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: false);
    }

    public static void Move(string source, string destination)
    {
        // A source that is neither a file nor a directory moves nothing and does not throw.
        // File.Move and Directory.Move throw if the destination exists.
        NoLinks(source);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        if (File.Exists(source)) File.Move(source, destination);
        else if (Directory.Exists(source)) Directory.Move(source, destination);
    }

    public static void Delete(string path)
    {
        // Checked first so the recursive delete cannot reach through a link. A missing path is a
        // no-op.
        NoLinks(path);
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>Lower-case hex SHA-256 of a file.</summary>
    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        // ToHexString returns upper case; the result is 64 lower-case characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

/// <summary>Fetches one granted repository into a checkout directory and names the revision it got.</summary>
public interface IRepoDeliverySource
{
    Task<string> DownloadAsync(CustomerRepo repo, string checkoutDirectory, CancellationToken cancellationToken, IProgress<string>? progress = null);
}

/// <summary>
/// Shallow-clones a delivery repository with the git CLI (LFS objects pulled when the repository uses LFS).
/// The customer key travels as an HTTP header through git's environment configuration, never on the command line.
/// </summary>
public sealed class GitDeliverySource : IRepoDeliverySource
{
    public const string CloneFailed = "Cloning the customer delivery repository failed.";
    public const string PullFailed = "Pulling the customer delivery repository failed.";
    public const string GitMissing = "Git is required to edit customer input content.";

    private readonly string git;
    private readonly CustomerKeyOptions options;
    private readonly CustomerKeyStore keys;

    public GitDeliverySource(IConfiguration configuration, CustomerKeyOptions options, CustomerKeyStore keys)
    {
        // "dalnebex:plc:git" can name the git executable; otherwise "git" is resolved through
        // PATH.
        git = configuration["dalnebex:plc:git"] ?? "git";
        this.options = options;
        this.keys = keys;
    }

    public async Task<string> DownloadAsync(CustomerRepo repo, string checkoutDirectory, CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        if (!Uri.TryCreate(repo.CloneUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)
            || !string.IsNullOrEmpty(url.UserInfo))
            throw new IOException(CloneFailed + " The clone URL is not an https URL.");
        // A saved key is required even when the origin check below then withholds it.
        string? key = keys.Locked(state => state.Key?.Credential, true) ?? throw new IOException(CloneFailed + " No customer key is saved.");
        // The customer key only goes to the portal's own git origin.
        if (!string.Equals(url.GetLeftPart(UriPartial.Authority), options.Portal.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            key = null;
        progress?.Report("Downloading " + repo.FullName);
        // "--" ends the option list, so a URL or directory starting with '-' cannot be read as an
        // option.
        await RunAsync(CloneFailed, key, cancellationToken, "clone", "--depth", "1", "--no-tags", "--", url.AbsoluteUri, checkoutDirectory).ConfigureAwait(false);
        if (repo.Lfs)
        {
            progress?.Report("Downloading large files of " + repo.FullName);
            await RunAsync(PullFailed, key, cancellationToken, "-C", checkoutDirectory, "lfs", "pull").ConfigureAwait(false);
        }
        // rev-parse output ends with a newline, hence Trim. 7 to 64 hex digits covers abbreviated,
        // 40-digit SHA-1 and 64-digit SHA-256 ids.
        var revision = (await RunAsync(PullFailed, key, cancellationToken, "-C", checkoutDirectory, "rev-parse", "HEAD").ConfigureAwait(false)).Trim();
        if (revision.Length is < 7 or > 64 || !revision.All(char.IsAsciiHexDigit)) throw new IOException(PullFailed + " The revision could not be read.");
        return revision.ToLowerInvariant();
    }

    private async Task<string> RunAsync(string failure, string? key, CancellationToken cancellationToken, params string[] arguments)
    {
        var info = new ProcessStartInfo(git)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Makes git fail instead of waiting for credentials at a console that is never shown.
        info.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // Git reads GIT_CONFIG_KEY_n/VALUE_n for n below this count, so it must equal the number
        // of pairs set: 1 without a key, 2 with one.
        info.Environment["GIT_CONFIG_COUNT"] = key is null ? "1" : "2";
        info.Environment["GIT_CONFIG_KEY_0"] = "credential.helper";
        // An empty credential.helper clears any configured helpers, so stored credentials are not
        // used.
        info.Environment["GIT_CONFIG_VALUE_0"] = string.Empty;
        if (key is not null)
        {
            // http.<url>.extraHeader makes git send the header only to URLs under the portal
            // authority. Passing it through the environment keeps the key out of the argument
            // list.
            info.Environment["GIT_CONFIG_KEY_1"] = "http." + options.Portal.GetLeftPart(UriPartial.Authority) + "/.extraHeader";
            info.Environment["GIT_CONFIG_VALUE_1"] = "Authorization: Bearer " + key;
        }
        Process process;
        try
        {
            // Process.Start throws Win32Exception when the executable cannot be found; both that
            // and a null result are reported as GitMissing.
            process = Process.Start(info) ?? throw new IOException(GitMissing);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new IOException(GitMissing, exception);
        }
        using (process)
        {
            // Both pipes are drained while the process runs; reading them only after exit could
            // block git once a pipe buffer fills.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Git starts child processes for https and LFS, so the whole tree is killed.
                // InvalidOperationException means the process had already exited.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            if (process.ExitCode != 0)
                throw new IOException(failure + " " + SecretRedactor.Redact((await error.ConfigureAwait(false)).Trim()));
            return await output.ConfigureAwait(false);
        }
    }
}
