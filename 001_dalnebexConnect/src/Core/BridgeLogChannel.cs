using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Core;

/// <summary>
/// Bounded, drop-oldest buffer for the Streaming copy of the bridge log.
///
/// <para>A slow Streaming reader can never stall the logging thread: when the buffer is full
/// the oldest line is dropped and counted in <see cref="Dropped"/>.</para>
/// </summary>
public sealed partial class BridgeLogChannel
{
    /// <summary>How many lines the buffer holds before it starts dropping the oldest.</summary>
    internal const int Capacity = 512;

    public static string MinimumLevel => LogFile.MinLevel;

    /// <summary>
    /// Which Streaming client, if any, owns a category. The <see cref="McpCategory.Cad"/>
    /// sub-tree belongs to the CAD viewer; the rest of the <see cref="McpCategory.Prefix"/>
    /// tree and the <see cref="OwnerScopedCategories"/> belong to the MCP client. Any other
    /// category has no owner.
    /// </summary>
    internal static string OwnerScope(string category)
    {
        if (category is null)
        {
            return null;
        }
        // This must be tested before Prefix. A name such as "dalnebex.Connect.Mcp.Cad.View" also
        // starts with Prefix and would otherwise go to the MCP client.
        if (category.StartsWith(McpCategory.Cad, StringComparison.Ordinal))
        {
            return ClientScope.CadViewer;
        }
        // This is a plain ordinal prefix test, so "dalnebex.Connect.McpX" matches as well. The set
        // lookup only matches whole names.
        if (category.StartsWith(McpCategory.Prefix, StringComparison.Ordinal)
            || OwnerScopedCategories.Contains(category))
        {
            return ClientScope.McpClient;
        }
        return null;
    }

    /// <summary>
    /// Categories outside the owner's own prefix tree that are still scoped to it.
    /// </summary>
    internal static readonly IReadOnlySet<string> OwnerScopedCategories =
        new HashSet<string>(StringComparer.Ordinal)
        {
            LogFile.LicenseCategory,
            LogFile.CadCacheCategory,
            LogFile.StepCategory,
            LogFile.LlmCategory,
            SessionTranscript.Category,
            CadRefiner.Category,
            CadScriptEngine.CategoryScript,
            CadScriptEngine.CategoryCache,
            CadScriptEngine.CategoryTransaction,
            CadScriptEngine.CategoryChaos,
            LogFile.ImportCategory,
            LogFile.TessellationCategory,
        };

    /// <summary>
    /// Categories never mirrored into Streaming.
    /// </summary>
    internal static readonly IReadOnlySet<string> ExcludedCategories =
        new HashSet<string>(StringComparer.Ordinal)
        {
            LogFile.LlmCategory,
            ProtocolTranscript.OutboundCategory,
            ProtocolTranscript.InboundCategory,
        };

    private readonly Channel<BridgeLogLine> _channel;
    private long _dropped;

    /// <summary>Count of lines the channel dropped for being full (oldest first).</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>The drain side of the channel.</summary>
    public ChannelReader<BridgeLogLine> Reader => _channel.Reader;

    public BridgeLogChannel()
    {
        // Many logging threads may publish at once, but only one consumer may drain Reader.
        BoundedChannelOptions options = new(Capacity)
        {
            // Drop the oldest buffered line rather than blocking the logging thread.
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        };
        _channel = System.Threading.Channels.Channel.CreateBounded<BridgeLogLine>(options);
    }

    /// <summary>
    /// Non-blocking publish from the logging path. Returns true when the line was accepted,
    /// false when it was filtered (level / excluded category) — a filtered line is not a
    /// "drop". A full queue overwrites its oldest item and counts it in <see cref="Dropped"/>.
    /// </summary>
    public bool Publish(string level, string category, string message)
    {
        if (!ShouldMirror(level, category))
        {
            return false;
        }
        // Example: category "dalnebex.Connect.Import" and message "done" give the text
        // "[dalnebex.Connect.Import] done". The timestamp is Unix milliseconds in UTC.
        BridgeLogLine line = new(
            NormalizeLevel(level),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            "[" + category + "] " + message,
            category);
        ChannelReader<BridgeLogLine> reader = _channel.Reader;
        // Taken before the write because, with DropOldest, a write to a full buffer still
        // succeeds. This count is the only sign that an older line was evicted.
        bool full = reader.Count >= Capacity;
        if (!_channel.Writer.TryWrite(line))
        {
            // Under DropOldest this fails only once the writer has been completed, never for lack
            // of room.
            return false;
        }
        if (full)
        {
            Interlocked.Increment(ref _dropped);
        }
        return true;
    }

    /// <summary>The publish-eligibility rule, exposed so sinks can pin it.</summary>
    internal static bool ShouldMirror(string level, string category) =>
        LogBuffer.LevelRank(level) >= LogBuffer.LevelRank(MinimumLevel)
        && !ExcludedCategories.Contains(category);

    /// <summary>
    /// Maps a sink level name onto the bridge's level set; anything unrecognized becomes Debug.
    /// </summary>
    internal static string NormalizeLevel(string level) =>
        level.ToLowerInvariant() switch
        {
            "info" or "information" => "info",
            "warn" or "warning" => "warn",
            "error" or "fatal" or "critical" => "error",
            _ => "debug",
        };
}
