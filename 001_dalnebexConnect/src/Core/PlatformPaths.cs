/*
 * Resolves the directories the service uses for data, configuration and license files. Each
 * resolver checks an environment variable first and then falls back to a per-OS default. On Linux
 * the fallback follows XDG variables or HOME. ResolveDataRoot checks the configured backup path
 * before any of these. Two probes create and remove uniquely named temporary files:
 * EnsureWritableDirectory throws when a directory cannot be written, and CanReplaceFilesIn reports
 * whether files there can be created, renamed and deleted.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace dalnebex.Connect.Core;

public static class PlatformPaths
{
  public const string DataDirectoryEnvironmentVariable = "RV_CONNECT_DATA_DIR";

  /// <summary>
  /// Data root for services and migration seams. The configured backup path wins
  /// for compatibility, then the service environment, then service-manager defaults.
  /// </summary>
  public static string ResolveDataRoot(IConfiguration configuration)
  {
    string? configured = configuration[BackupServiceFacade.BackupConfigKey];
    if (!string.IsNullOrWhiteSpace(configured))
    {
      // GetFullPath turns a relative configured path into one based on the current directory.
      return Path.GetFullPath(configured!);
    }

    return ResolveDefaultDataRoot();
  }

  public static string ResolveDefaultDataRoot()
  {
    string? environmentRoot = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable);
    if (!string.IsNullOrWhiteSpace(environmentRoot))
    {
      return Path.GetFullPath(environmentRoot);
    }

    if (OperatingSystem.IsWindows())
    {
      return Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "dalnebex",
          "Connect",
          "data");
    }

    // For example, with HOME=/home/svc and no XDG_DATA_HOME this gives
    // /home/svc/.local/share/dalnebex/Connect/data.
    return Path.Combine(
        ResolveXdgRoot("XDG_DATA_HOME", ".local", "share"),
        "dalnebex",
        "Connect",
        "data");
  }

  public static string ResolveConfigDirectory()
  {
    string? environmentRoot = Environment.GetEnvironmentVariable("RV_CONNECT_CONFIG_DIR");
    if (!string.IsNullOrWhiteSpace(environmentRoot))
    {
      return Path.GetFullPath(environmentRoot);
    }

    if (OperatingSystem.IsWindows())
    {
      // Unlike the data root, which uses the per-user LocalApplicationData folder, the Windows
      // config directory uses the machine-wide CommonApplicationData folder.
      return Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
          "dalnebex",
          "Connect");
    }

    return Path.Combine(
        ResolveXdgRoot("XDG_CONFIG_HOME", ".config"),
        "dalnebex",
        "Connect");
  }

  public static string ResolveLicenseDirectory()
  {
    string? environmentRoot = Environment.GetEnvironmentVariable("RV_CONNECT_LICENSE_DIR");
    if (!string.IsNullOrWhiteSpace(environmentRoot))
    {
      return Path.GetFullPath(environmentRoot);
    }

    // License data is configuration, not mutable application data. This also
    // keeps service startup independent of the data-directory probe below.
    return ResolveConfigDirectory();
  }

  public static void EnsureWritableDirectory(string path, string purpose)
  {
    try
    {
      Directory.CreateDirectory(path);
      // A GUID in the name avoids clashing with another probe. CreateNew fails rather than
      // overwrite an existing file.
      string sentinel = Path.Combine(path, ".write-" + Guid.NewGuid() + ".tmp");
      using (var stream = new FileStream(
          sentinel,
          FileMode.CreateNew,
          FileAccess.Write,
          FileShare.None,
          1,
          FileOptions.DeleteOnClose))
      {
      }

      // DeleteOnClose removes the sentinel on dispose, so this only clears a file that is still
      // left.
      if (File.Exists(sentinel))
      {
        File.Delete(sentinel);
      }
    }
    catch (Exception exception)
    {
      throw new InvalidOperationException(
          $"{purpose} path is not writable: '{path}'. Set {DataDirectoryEnvironmentVariable} to a service-accessible directory.",
          exception);
    }
  }

  /// <summary>
  /// Proves directory-level file replacement before an update dispatches helpers.
  /// </summary>
  public static bool CanReplaceFilesIn(string directory)
  {
    // A blank or missing directory counts as not replaceable, with no probe.
    if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
    {
      return false;
    }

    string source = Path.Combine(directory, ".replace-" + Guid.NewGuid() + ".tmp");
    string destination = source + ".done";
    try
    {
      using (var stream = new FileStream(source, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        stream.WriteByte(0);
      }

      // Succeeds only if creating, renaming and deleting all work in this directory. Move runs
      // without overwrite, and the GUID keeps the destination name unused.
      File.Move(source, destination);
      File.Delete(destination);
      return true;
    }
    catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
    {
      TryDelete(source);
      TryDelete(destination);
      return false;
    }
  }

  private static void TryDelete(string path)
  {
    try
    {
      if (File.Exists(path))
      {
        File.Delete(path);
      }
    }
    catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException or NotSupportedException)
    {
      // The update admission result remains based on the original replace probe.
    }
  }

  private static string ResolveXdgRoot(string variable, params string[] homeSuffix)
  {
    string? explicitDirectory = Environment.GetEnvironmentVariable(variable);
    if (!string.IsNullOrWhiteSpace(explicitDirectory))
    {
      return Path.GetFullPath(explicitDirectory);
    }

    string? home = Environment.GetEnvironmentVariable("HOME");
    if (string.IsNullOrWhiteSpace(home))
    {
      throw new InvalidOperationException($"HOME is not set; cannot resolve {variable}.");
    }

    // Builds HOME plus the suffix segments, for example HOME, .config.
    return Path.Combine(new[] { home }.Concat(homeSuffix).ToArray());
  }
}
