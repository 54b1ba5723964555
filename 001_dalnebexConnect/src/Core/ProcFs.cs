/*
 * Reads Linux process facts from a proc file system and sends SIGKILL through libc. ProcCmdline
 * holds the pure parsers for NUL-separated cmdline bytes and stat lines. LinuxProcFs reads files
 * under a configurable proc root and passes their contents to these parsers. Read methods return
 * null when the process's files are gone, treating the process as vanished, and throw IOException
 * when a file is present but malformed. The uid, process group and kill members check that they
 * run on Linux before calling libc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace dalnebex.Connect.Core;

/// <summary>Process facts parsed from /proc/PID/stat.</summary>
/// <param name="Pid">The process identifier.</param>
/// <param name="Ppid">The parent process identifier.</param>
/// <param name="Pgrp">The process group identifier.</param>
/// <param name="Session">The session identifier.</param>
/// <param name="StartTicks">Process start time measured from host boot.</param>
/// <param name="State">The Linux process state character.</param>
public readonly record struct ProcStat(
    int Pid,
    int Ppid,
    int Pgrp,
    int Session,
    long StartTicks,
    char State);

public static class ProcCmdline
{
  /// <summary>Parses NUL-separated bytes without trimming or quote handling.</summary>
  public static IReadOnlyList<string> Parse(ReadOnlySpan<byte> bytes)
  {
    var parts = new List<string>();
    while (!bytes.IsEmpty)
    {
      // A trailing NUL leaves nothing to read, so it adds no empty part. Two NULs in a row do. For
      // example, "a\0\0b\0" gives [a, "", b], and empty input gives an empty list.
      int separator = bytes.IndexOf((byte)0);
      if (separator < 0)
      {
        parts.Add(Encoding.UTF8.GetString(bytes));
        break;
      }

      parts.Add(Encoding.UTF8.GetString(bytes[..separator]));
      bytes = bytes[(separator + 1)..];
    }

    return parts;
  }

  /// <summary>
  /// Parses /proc/PID/stat after locating the parenthesized command segment.
  /// </summary>
  public static ProcStat? ParseStat(string line)
  {
    if (string.IsNullOrWhiteSpace(line))
    {
      return null;
    }

    // The command name may itself contain spaces or parentheses, so it runs from the first '(' to
    // the last ')'. For example, "42 (my (app)) S 1 ..." keeps "my (app)" as one segment.
    int commandStart = line.IndexOf('(');
    int commandEnd = line.LastIndexOf(')');
    // Requires at least one character before '(' to hold the PID.
    if (commandStart < 1 || commandEnd < commandStart)
    {
      return null;
    }

    // NumberStyles.None rejects signs, so negative IDs fail here and in the fields below. The PID
    // must also be positive.
    if (!int.TryParse(line.AsSpan(0, commandStart).Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out int pid) || pid <= 0)
    {
      return null;
    }

    string[] fields = line[(commandEnd + 1)..]
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    // Index 0 after the command is the one-character state, 1 to 3 are the parent, group and
    // session IDs, and 19 is the start time, so at least 20 fields are needed.
    if (fields.Length < 20
        || fields[0].Length != 1
        || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int ppid)
        || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int pgrp)
        || !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out int session)
        || !long.TryParse(fields[19], NumberStyles.None, CultureInfo.InvariantCulture, out long startTicks))
    {
      return null;
    }

    return new ProcStat(pid, ppid, pgrp, session, startTicks, fields[0][0]);
  }

  /// <summary>
  /// Parses cmdline and discards exactly one leading NUL-delimited executable field.
  /// </summary>
  public static IReadOnlyList<string>? ReadArguments(IProcFs fs, int pid)
  {
    IReadOnlyList<string>? parts = fs.ReadCmdline(pid);
    // Drops the first cmdline entry. An empty cmdline gives an empty array, and an unreadable one
    // gives null.
    return parts?.Skip(1).ToArray();
  }
}

public sealed class LinuxProcFs : IProcFs
{
  private readonly string _procRoot;

  [DllImport("libc", SetLastError = true)]
  private static extern int kill(int pid, int signal);

  [DllImport("libc")]
  private static extern uint getuid();

  [DllImport("libc")]
  private static extern int getpgrp();

  public LinuxProcFs(string procRoot = "/proc")
  {
    // All proc paths are built from this absolute root.
    _procRoot = Path.GetFullPath(procRoot);
  }

  /// <inheritdoc />
  public string? BootId()
  {
    try
    {
      return File.ReadAllText(Path.Combine(_procRoot, "sys", "kernel", "random", "boot_id")).Trim();
    }
    catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException)
    {
      // Other exception types propagate.
      return null;
    }
  }

  /// <inheritdoc />
  public ProcStat? ReadStat(int pid)
  {
    try
    {
      string line = File.ReadAllText(ProcessPath(pid, "stat"));
      ProcStat? stat = ProcCmdline.ParseStat(line);
      if (stat is null)
      {
        // Thrown into the handlers below. When the stat file no longer exists by then, this also
        // ends as null.
        throw new IOException("malformed /proc/PID/stat.");
      }

      return stat;
    }
    catch (FileNotFoundException)
    {
      return null;
    }
    catch (DirectoryNotFoundException)
    {
      return null;
    }
    catch (IOException) when (!File.Exists(ProcessPath(pid, "stat")))
    {
      // A process that disappears while its stat is read is unknown, as one gone before.
      return null;
    }
  }

  /// <inheritdoc />
  public string? ReadExe(int pid)
  {
    try
    {
      string exe = ProcessPath(pid, "exe");
      // LinkTarget is null when exe is not a symlink.
      string? target = new FileInfo(exe).LinkTarget;
      if (target is not null)
      {
        return target;
      }

      // A disappearing process is unknown; a live non-symlink exe is malformed.
      File.GetAttributes(exe);
      throw new IOException("/proc/PID/exe was not a symlink.");
    }
    catch (FileNotFoundException)
    {
      return null;
    }
    catch (DirectoryNotFoundException)
    {
      return null;
    }
  }

  /// <inheritdoc />
  public IReadOnlyList<string>? ReadCmdline(int pid)
  {
    try
    {
      return ProcCmdline.Parse(File.ReadAllBytes(ProcessPath(pid, "cmdline")));
    }
    catch (FileNotFoundException)
    {
      return null;
    }
    catch (DirectoryNotFoundException)
    {
      return null;
    }
  }

  /// <inheritdoc />
  public int? ReadUid(int pid)
  {
    try
    {
      // Only the first Uid: line is used. For example, "Uid:\t1000\t1000\t1000\t1000" gives 1000.
      foreach (string line in File.ReadLines(ProcessPath(pid, "status")))
      {
        if (!line.StartsWith("Uid:", StringComparison.Ordinal))
        {
          continue;
        }

        // Real UID is the helper identity; the remaining fields remain diagnostic context.
        string[] uids = line["Uid:".Length..]
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (uids.Length > 0
            && int.TryParse(uids[0], NumberStyles.None, CultureInfo.InvariantCulture,
                out int uid))
        {
          return uid;
        }

        // A Uid line without a parsable first value falls through to the throw.
        break;
      }

      // /proc races can hide the process; a present status file without a valid Uid is malformed.
      throw new IOException("/proc/PID/status did not contain Uid.");
    }
    catch (FileNotFoundException)
    {
      return null;
    }
    catch (DirectoryNotFoundException)
    {
      return null;
    }
  }

  /// <inheritdoc />
  public IReadOnlyList<int> ListPids()
  {
    var pids = new List<int>();
    foreach (string entry in Directory.EnumerateDirectories(_procRoot))
    {
      // Only all-digit entry names count, so non-numeric directories are skipped.
      if (int.TryParse(Path.GetFileName(entry), NumberStyles.None,
              CultureInfo.InvariantCulture, out int pid))
      {
        pids.Add(pid);
      }
    }

    return pids;
  }

  /// <inheritdoc />
  public int CurrentUid
  {
    get
    {
      EnsureLinux();
      // A checked cast throws OverflowException for a UID above int.MaxValue.
      return checked((int)getuid());
    }
  }

  /// <inheritdoc />
  public int CurrentPgid
  {
    get
    {
      EnsureLinux();
      return getpgrp();
    }
  }

  /// <inheritdoc />
  public void KillGroup(int pgid)
  {
    // A negative PID in kill targets a group. A pgid of 1 would become kill(-1), which signals
    // every process the caller may signal, and 0 would signal the caller's own group, so both are
    // rejected.
    ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pgid, 1, nameof(pgid));
    SendKill(-pgid);
  }

  /// <inheritdoc />
  public void Kill(int pid)
  {
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pid);
    SendKill(pid);
  }

  private string ProcessPath(int pid, string name)
  {
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pid);
    return Path.Combine(_procRoot, pid.ToString(CultureInfo.InvariantCulture), name);
  }

  private static void SendKill(int pid)
  {
    EnsureLinux();
    const int SIGKILL = 9;
    const int ESRCH = 3;
    // SetLastError on the import is what lets GetLastPInvokeError read errno here.
    if (kill(pid, SIGKILL) == 0)
    {
      return;
    }

    int error = Marshal.GetLastPInvokeError();
    // ESRCH means the target is already gone and is treated as success. Any other errno is thrown
    // as a Win32Exception.
    if (error != ESRCH)
    {
      throw new Win32Exception(error);
    }
  }

  private static void EnsureLinux()
  {
    if (!OperatingSystem.IsLinux())
    {
      throw new PlatformNotSupportedException();
    }
  }
}
