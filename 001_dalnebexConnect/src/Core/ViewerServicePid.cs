#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalnebex.Connect.Core
{
/// <summary>
/// Identity of a viewer browser service process. Pid alone is insufficient:
/// PIDs are recycled and signaling a recycled PID would hit an unrelated
/// process as the service user. The expected browser binary path, profile
/// path, and start time together identify our own instance; a recycled PID
/// cannot reproduce all three.
/// </summary>
public sealed record ViewerServicePid(
int Pid,
DateTimeOffset StartTimeUtc,
string BrowserPath,
string ProfilePath,
string? BootId = null,
int? Pgid = null,
long? LeaderStartTicks = null);

/// <summary>
/// A bounded, most-recent-characters window of the browser's stderr output.
/// The reader keeps only the tail (8192 characters), so nothing grows
/// across the service lifetime.
/// </summary>
internal sealed class StderrRing
{
readonly char[] _buffer = new char[8192];
readonly object _sync = new();
int _start, _length;
/// <summary>Test-only: how many characters are currently held.</summary>
internal int Length { get { lock (_sync) return _length; } }
/// <summary>Evicts oldest characters to stay bounded. Suppresses nothing.</summary>
internal void Append(ReadOnlySpan<char> text)
{
lock (_sync)
{
// Text at least as long as the buffer replaces it with its own last 8192 characters. 10000
// characters skip the first 1808.
if (text.Length >= _buffer.Length)
{
int skip = text.Length - _buffer.Length;
text.Slice(skip, text.Length - skip).CopyTo(_buffer);
_start = 0; _length = _buffer.Length;
return;
}
// These are the oldest characters dropped so the new text fits. Holding 8000 and appending 500
// drops 308, leaving 7692 + 500 = 8192.
int overflow = Math.Max(0, _length + text.Length - _buffer.Length);
_start = (_start + overflow) % _buffer.Length;
_length -= overflow;
int append_at = (_start + _length) % _buffer.Length;
// The write wraps: the first part fills up to the buffer end and the rest continues at index 0.
// Without a wrap the second slice is empty.
int first = Math.Min(text.Length, _buffer.Length - append_at);
text.Slice(0, first).CopyTo(_buffer.AsSpan(append_at));
text.Slice(first).CopyTo(_buffer);
_length += text.Length;
}
}
/// <summary>Case-sensitive substring search over the buffered tail.</summary>
internal bool Contains(string pattern)
{
lock (_sync)
{
// Indexing modulo the buffer finds matches that span the wrap point. An empty pattern matches,
// even on an empty buffer.
for (int offset = 0; offset <= _length - pattern.Length; offset++)
{
int j = 0;
for (; j < pattern.Length; j++)
{
if (_buffer[(_start + offset + j) % _buffer.Length] != pattern[j])
break;
}
if (j == pattern.Length)
return true;
}
return false;
}
}
}

/// <summary>
/// Pure browser command-line construction, kept apart from the browser
/// service so the sandbox policy is testable without spawning a process.
/// The renderer runs sandboxed unless the sandbox is explicitly disabled;
/// when it is disabled on Linux, the browser is fenced to the service origin.
/// </summary>
internal static class ViewerBrowserArguments
{
/// <summary>
/// Builds the browser argument list. Not platform-validated: this only
/// assembles arguments, the caller decides what runs.
/// </summary>
internal static IReadOnlyList<string> Build(
bool linux, string profilePath, string url, bool disableSandbox, int connectPort)
{
// Flags come first and the URL last. FenceComplete finds the startup address as the only argument
// without a leading dash.
var args = new List<string>
{
"--kiosk",
"--user-data-dir=" + profilePath,
"--disable-gpu",
"--no-first-run",
"--no-default-browser-check",
"--disable-session-crashed-bubble",
"--disable-infobars",
"--enable-logging=stderr",
"--log-level=0"
};
if (linux)
{
// The basic store keeps the browser off the desktop keyring.
args.Add("--password-store=basic");
// The fence is added only together with --no-sandbox on Linux. Off Linux, disableSandbox adds
// nothing.
if (disableSandbox)
{
args.Add("--no-sandbox");
args.AddRange(FenceArguments(connectPort));
}
}
args.Add(url);
return args;
}
/// <summary>
/// Test oracle: true when the list keeps the sandbox, or when it disables it
/// exactly once together with the complete fence and a single startup
/// address on the service origin.
/// </summary>
internal static bool FenceComplete(IReadOnlyList<string> args, int connectPort) =>
!args.Contains("--no-sandbox", StringComparer.Ordinal)
|| (args.Count(arg => arg == "--no-sandbox") == 1
&& FenceArguments(connectPort).All(fence =>
{
// The name is the flag up to and including "=". Each fence flag must occur once with exactly this
// value, so a duplicate or an altered value fails.
string name = fence[..(fence.IndexOf('=') + 1)];
var matches = args.Where(arg =>
arg.StartsWith(name, StringComparison.Ordinal)).ToArray();
return matches.Length == 1 && matches[0] == fence;
})
&& args.Where(arg => !arg.StartsWith("-", StringComparison.Ordinal)
|| arg.StartsWith("--app=", StringComparison.OrdinalIgnoreCase)).ToArray() is { Length: 1 } startup
&& Uri.TryCreate(startup[0], UriKind.Absolute, out var uri)
&& uri.UserInfo.Length == 0
&& uri.Scheme == Uri.UriSchemeHttp
&& uri.Host == "127.0.0.1"
&& uri.Port == connectPort);
private static string[] FenceArguments(int connectPort) => new[]
{
"--allowed-domains=127.0.0.1",
$"--allowed-navigation=http://127.0.0.1:{connectPort}",
"--allowed-frame-navigation=http://127.0.0.1",
"--allowed-subresources=http://127.0.0.1"
};
}

/// <summary>
/// IProcFs for non-Linux hosts. Every method fails: probing and signaling
/// are Linux concepts by design, and a silent no-op would look like a
/// clean liveness/kill result. Construction succeeds so the type compiles
/// everywhere; use has no meaning off Linux.
/// </summary>
internal sealed class UnsupportedProcFs : IProcFs
{
public string BootId() => throw new PlatformNotSupportedException();
public ProcStat? ReadStat(int pid) => throw new PlatformNotSupportedException();
public string ReadExe(int pid) => throw new PlatformNotSupportedException();
public IReadOnlyList<string> ReadCmdline(int pid) => throw new PlatformNotSupportedException();
public int? ReadUid(int pid) => throw new PlatformNotSupportedException();
public IReadOnlyList<int> ListPids() => throw new PlatformNotSupportedException();
public int CurrentUid => throw new PlatformNotSupportedException();
public int CurrentPgid => throw new PlatformNotSupportedException();
public void KillGroup(int pgid) => throw new PlatformNotSupportedException();
public void Kill(int pid) => throw new PlatformNotSupportedException();
}

/// <summary>
/// The kind of web project folder chosen by "Pick web source (dev)".
/// </summary>
public enum WebDevRootKind
{
/// <summary>A repository web root: served verbatim.</summary>
RepositoryWebRoot,
/// <summary>A workspace folder named after the web package: its parent is recorded as the workspace root.</summary>
Workspace
}
/// <summary>
/// Pure classification of a picked web project folder: its kind, the root to
/// serve, and the setting key and value to store when switching to it.
/// </summary>
public sealed record WebDevRootPick(
WebDevRootKind Kind,
string WebRoot,
string SettingKey,
string SettingValue);
/// <summary>Recent-folder record: the root to serve plus its dev port.</summary>
public sealed record WebDevRootEntry(
string WebRoot,
string SettingKey,
string SettingValue,
int DevPort);
public static class WebDevRootPicker
{
/// <summary>
/// Validates and classifies a folder picked via "Pick web source (dev)".
/// Returns the pick (with its switch instruction) or a human-readable reason
/// the folder was refused. Side effects are limited to calling the delegates.
/// </summary>
public static (WebDevRootPick Pick, string Error) Classify(
string folder,
Func<string, bool>? fileExists = null,
Func<string, string?>? readAllText = null)
{
// The defaults use the real file system. A read failure becomes null and is reported as an
// unusable package.json.
fileExists ??= System.IO.File.Exists;
readAllText ??= static path =>
{
try { return System.IO.File.ReadAllText(path); } catch { return null; }
};
// Failures return a null pick with a reason. Success returns a null reason.
if (string.IsNullOrWhiteSpace(folder))
return (null!, "No folder selected.");
string full;
// Trimming happens before GetFullPath; a relative folder resolves against the current directory.
try { full = System.IO.Path.GetFullPath(folder.Trim()); }
catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
{ return (null!, $"Invalid folder '{folder}': {e.Message}"); }
string manifestPath = System.IO.Path.Combine(full, "package.json");
if (!fileExists(manifestPath))
return (null!, $"'{full}' is not a web source folder: expected the dalnebex-web package.json there.");
string? package = PackageNameOf(readAllText(manifestPath));
if (package is null)
return (null!, $"'{full}' has no usable package.json (missing or unparseable).");
if (!string.Equals(package, WebProjectOfferPlanner.PackageName, StringComparison.OrdinalIgnoreCase))
return (null!, $"'{full}' is package '{package}', not {WebProjectOfferPlanner.PackageName}: the web project is refused.");
// Trailing separators are trimmed first, so "...\dalnebex-web\" still yields the folder name.
string folderName = System.IO.Path.GetFileName(
full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
// A folder named after the package is a workspace, and its parent is stored. With no parent it
// falls through to a repository web root.
if (string.Equals(folderName, WebProjectOfferPlanner.PackageName, StringComparison.OrdinalIgnoreCase))
{
string? workspaceRoot = System.IO.Path.GetDirectoryName(full);
if (!string.IsNullOrEmpty(workspaceRoot))
return (new WebDevRootPick(WebDevRootKind.Workspace, full,
WebSource.WorkspaceRootSetting, workspaceRoot!), null!);
}
return (new WebDevRootPick(WebDevRootKind.RepositoryWebRoot, full,
WebSource.RootSetting, full), null!);
}
/// <summary>
/// Reads the package name from package.json text; null when the text is
/// missing or unparseable.
/// </summary>
public static string? PackageNameOf(string? packageJson)
{
if (string.IsNullOrWhiteSpace(packageJson))
return null;
try
{
if (System.Text.Json.Nodes.JsonNode.Parse(packageJson) is not System.Text.Json.Nodes.JsonObject manifest)
return null;
string? package = manifest["name"]?.GetValue<string>();
// A missing or blank name gives "(unnamed)", which then fails the package check with that text. A
// non-string name throws inside and yields null.
return string.IsNullOrWhiteSpace(package) ? "(unnamed)" : package;
}
catch { return null; }
}
public const string PackageName = "dalnebex-web";
public const int RecentLimit = 8;
/// <summary>
/// MRU recent folders: the new entry first, then the earlier entries for
/// other folders, up to RecentLimit.
/// </summary>
public static IReadOnlyList<WebDevRootEntry> Remember(
IReadOnlyList<WebDevRootEntry>? existing, WebDevRootEntry entry)
{
// The new entry is always first. An earlier entry for the same folder is dropped, so the folder
// moves up instead of appearing twice.
var kept = new List<WebDevRootEntry> { entry };
foreach (var other in existing ?? Array.Empty<WebDevRootEntry>())
{
if (!WebProjectOfferPlanner.SamePath(other.WebRoot, entry.WebRoot))
kept.Add(other);
// The list stops at RecentLimit entries in total, the new one included.
if (kept.Count == RecentLimit)
break;
}
return kept;
}
}
}
