/*
 * Builds the argument lists that launch the Claude and Codex command-line tools as prompt
 * backends, each wired to a local HTTP MCP endpoint and, when the tool scope carries one, an extra
 * stdio server. Each backend has two start-info overloads, and the shorter one forwards with no
 * attachments. A workspace helper resolves the working directory and hashes it with the connect
 * port into a short key. A token registry issues random per-tab tokens, maps them back to tab ids
 * on redeem, and drops tokens that stay unredeemed too long or exceed a fixed cap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Api;

/// <summary>Attachment paths are generated/app-owned files launched as separate argv items.</summary>
internal sealed record AiPromptAttachmentLaunch(
    string ConversationDirectory, IReadOnlyList<string> ImagePaths)
{
    /// <summary>
    /// The null directory and empty image list make the blank checks below skip the attachment
    /// flags: Claude adds no --add-dir and Codex adds no -i.
    /// </summary>
    internal static readonly AiPromptAttachmentLaunch None = new(null!, Array.Empty<string>());
}

/// <summary>Claude Code CLI adapter - native MCP config.</summary>
internal sealed class ClaudeAiPromptBackend : IAiPromptBackend
{
    private readonly ClaudeCliAvailability _availability;
    public ClaudeAiPromptBackend(ClaudeCliAvailability availability) => _availability = availability;
    public string Id => AiPromptBackendIds.Claude;
    public AiPromptCliAvailability Snapshot => _availability.AiPromptSnapshot;
    public bool SteersOverStdin => true;
    public Task<AiPromptCliAvailability> ProbeAsync(AiPromptOptions options, CancellationToken ct = default)
        => _availability.ProbeAiPromptAsync(options.ClaudePath, ct);

    /// <summary>
    /// Forwards with AiPromptAttachmentLaunch.None, so only the longer overload holds the argument
    /// logic.
    /// </summary>
    public ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope) =>
        CreateStartInfo(executable, options, workDir, sessionId, mcpUrl, scope, AiPromptAttachmentLaunch.None);

    public ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope, AiPromptAttachmentLaunch attachments)
    {
        // The headers entry is added only when the scope has a binding token, so an unbound launch
        // sends the MCP server a bare url.
        var server = new Dictionary<string, object?> { ["type"] = "http", ["url"] = mcpUrl };
        if (scope.BindingToken is { } binding)
        {
            server["headers"] = new Dictionary<string, string> { [AiPromptBindingTokens.HeaderName] = binding };
        }
        var mcpServers = new Dictionary<string, object?> { ["dalnebex-connect"] = server };
        if (scope.SolidCraft is { } solidCraft)
            mcpServers[SolidCraftMcp.ServerName] = new { type = "stdio", command = solidCraft.CliPath, args = solidCraft.Arguments };
        // Default serializer options keep the property names exactly as written (mcpServers, type,
        // url, command, args), and the whole JSON text becomes one argv item after --mcp-config.
        var json = JsonSerializer.Serialize(new { mcpServers }, (JsonSerializerOptions?)null);
        // The empty string after --tools is passed as its own argv item rather than being dropped.
        var args = new List<string> { "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose", "--replay-user-messages",
            "--permission-mode", "dontAsk", "--tools", "", "--mcp-config", json,
            "--allowedTools", "mcp__dalnebex-connect__*" };
        if (!string.IsNullOrWhiteSpace(attachments.ConversationDirectory))
        {
            args.Add("--add-dir");
            args.Add(attachments.ConversationDirectory);
        }
        // --resume and the session id are appended only for a non-blank id, so a new conversation
        // starts without them.
        if (!string.IsNullOrWhiteSpace(sessionId)) { args.Add("--resume"); args.Add(sessionId); }
        return ClaudeCliProcessRunner.CreateStartInfo(executable, args, workDir);
    }
}

/// <summary>Codex CLI adapter - per-process overrides, fixed app-server scope, no request-time escalation.</summary>
internal sealed class CodexAiPromptBackend : IAiPromptBackend
{
    private readonly CodexCliAvailability _availability;
    public CodexAiPromptBackend(CodexCliAvailability availability) => _availability = availability;
    public string Id => AiPromptBackendIds.Codex;
    public AiPromptCliAvailability Snapshot => _availability.AiPromptSnapshot;
    public Task<AiPromptCliAvailability> ProbeAsync(AiPromptOptions options, CancellationToken ct = default)
        => _availability.ProbeAiPromptAsync(options.CodexPath, ct);

    /// <summary>
    /// Forwards with AiPromptAttachmentLaunch.None, so only the longer overload holds the argument
    /// logic.
    /// </summary>
    public ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope) =>
        CreateStartInfo(executable, options, workDir, sessionId, mcpUrl, scope, AiPromptAttachmentLaunch.None);

    public ProcessStartInfo CreateStartInfo(string executable, AiPromptOptions options, string workDir,
        string? sessionId, string mcpUrl, AiPromptToolScope scope, AiPromptAttachmentLaunch attachments)
    {
        var args = new List<string> { "app-server" };
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            args.Add("--listen");
            args.Add(sessionId);
        }
        // Each image path becomes its own -i pair; with no attachments the loop adds nothing.
        foreach (var imagePath in attachments.ImagePaths)
        {
            args.Add("-i");
            args.Add(imagePath);
        }
        args.Add("-s");
        args.Add("read-only");
        args.Add("-a");
        args.Add("never");
        args.Add("--disable");
        args.Add("apps");
        args.Add("--disable");
        args.Add("plugins");
        // -C and the work directory are added only when there is no session id, so a resumed
        // launch relies on the process start info's directory alone.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            args.Add("-C");
            args.Add(workDir);
        }
        args.Add("-c");
        args.Add($"mcp_servers.dalnebex-connect.url={mcpUrl}");
        if (scope.BindingToken is { } binding)
        {
            args.Add("-c");
            // The token is wrapped in double quotes inside the -c override, so the header value is
            // written as a quoted string.
            args.Add($"mcp_servers.dalnebex-connect.http_headers.{AiPromptBindingTokens.HeaderName}=\"{binding}\"");
        }
        if (scope.SolidCraft is { } solidCraft)
        {
            // Each stdio argument is quoted and comma-joined; arguments a and b become "a","b",
            // giving args = ["a","b"] in the override below.
            var arguments = string.Join(",", solidCraft.Arguments.Select(argument => $"\"{argument}\""));
            args.Add("-c");
            // The doubled braces are literal braces in the interpolated string, producing {command
            // = "...", args = [...]}.
            args.Add($"mcp_servers.{ SolidCraftMcp.ServerName }={{command = \"{solidCraft.CliPath}\", args = [{arguments}]}}");
        }
        args.Add("-");
        return CodexCliProcessRunner.CreateStartInfo(executable, args, workDir);
    }
}

/// <summary>Deterministic local workspace identity.</summary>
internal static class AiPromptWorkspace
{
    internal static string ResolveWorkDirectory(AiPromptOptions options, Func<string?>? getProfile = null,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        // An explicit WorkDir wins and is made absolute; the profile is used only when it is
        // blank.
        if (!string.IsNullOrWhiteSpace(options.WorkDir)) return Path.GetFullPath(options.WorkDir);

        // DoNotVerify returns the profile path even if the folder does not exist; both lookups can
        // be replaced by the optional delegates.
        var profile = (getProfile ?? (() => Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify)))();
        // Falls back to USERPROFILE on Windows or HOME elsewhere when the folder lookup gives
        // nothing.
        if (string.IsNullOrWhiteSpace(profile))
            profile = (getEnvironmentVariable ?? Environment.GetEnvironmentVariable)(
                OperatingSystem.IsWindows() ? "USERPROFILE" : "HOME");
        if (string.IsNullOrWhiteSpace(profile))
            throw new InvalidOperationException("Cannot resolve the operating-system user profile.");
        return Path.GetFullPath(profile);
    }

    internal static string CreateKey(AiPromptOptions options, int connectPort)
    {
        // Trailing separators are trimmed so "C:\Work\" and "C:\Work" hash alike, and Windows
        // paths are upper-cased so case differences do not change the key.
        var workDir = ResolveWorkDirectory(options).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) workDir = workDir.ToUpperInvariant();
        var bytes = System.Text.Encoding.UTF8.GetBytes($"{workDir}::{connectPort}");
        // SHA-256 of "workdir::port" gives 64 hex characters; the first 16 (8 bytes) are kept and
        // lower-cased, so "/home/u::5000" yields a 16-character key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16].ToLowerInvariant();
    }
}

/// <summary>High-entropy per-launch tab proof.</summary>
internal sealed class AiPromptBindingTokens
{
    internal const string HeaderName = "X-RV-Tab-Binding";
    /// <summary>
    /// Caps tokens held at once; reaching it evicts the oldest unredeemed token.
    /// </summary>
    private const int MaxOpenTokens = 64;
    /// <summary>
    /// Applies only while a token is unredeemed; once redeemed it lasts until End.
    /// </summary>
    internal static readonly TimeSpan UnusedTtl = TimeSpan.FromSeconds(120);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Unredeemed tokens in issue order; each Entry keeps its node so removal needs no search.
    /// </summary>
    private readonly LinkedList<string> _unused = new();

    public AiPromptBindingTokens(TimeProvider? timeProvider = null) => _time = timeProvider ?? TimeProvider.System;

    internal string Issue(string tabId)
    {
        lock (_gate)
        {
            // Evict the oldest still-unused token before rejecting a launch.
            if (_tokens.Count >= MaxOpenTokens)
            {
                // If all 64 tokens are already redeemed the list is empty and the launch is
                // refused.
                var oldest = _unused.First ?? throw new InvalidOperationException("Too many active AI-prompt tab tokens.");
                Remove(oldest.Value);
            }
            // 32 random bytes encode to 44 Base64 characters ending in one '='; trimming and
            // swapping + and / leaves 43 URL-safe characters.
            var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _tokens.Add(token, new Entry(tabId, _time.GetUtcNow(), _unused.AddLast(token)));
            return token;
        }
    }

    internal string? Redeem(string token)
    {
        lock (_gate)
        {
            // Unknown, ended or evicted tokens return null.
            if (!_tokens.TryGetValue(token, out var entry)) return null;
            if (entry.Unused is { } node)
            {
                // Expiry is checked lazily here: a token issued at t and first redeemed at t+120s
                // is removed and yields null.
                if (_time.GetUtcNow() - entry.IssuedAt >= UnusedTtl)
                {
                    Remove(token);
                    return null;
                }
                // The first successful redeem takes the token off the unused list, so later
                // redeems skip the age check and eviction no longer picks it.
                _unused.Remove(node);
                entry.Unused = null;
            }
            return entry.TabId;
        }
    }

    internal void End(string token)
    {
        // Removing a missing token does nothing, so repeated End calls are harmless.
        lock (_gate) Remove(token);
    }

    private void Remove(string token)
    {
        // Only tokens still unredeemed have a list node to unlink.
        if (_tokens.Remove(token, out var entry) && entry.Unused is { } node) _unused.Remove(node);
    }

    /// <summary>
    /// Unused becomes null after the first redeem, marking the token as bound for good.
    /// </summary>
    private sealed class Entry(string tabId, DateTimeOffset issuedAt, LinkedListNode<string> unused)
    {
        internal string TabId { get; } = tabId;
        internal DateTimeOffset IssuedAt { get; } = issuedAt;
        internal LinkedListNode<string>? Unused { get; set; } = unused;
    }
}
