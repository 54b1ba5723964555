/*
 * Decides which prompt attachments are acceptable and tracks conversation leases. TryCanonicalId
 * accepts only hyphenated GUID text and returns its normalized form. TryClassify takes the kind
 * from the file extension and then checks any declared content type against that kind. A lease can
 * be marked released only once, and an acquire result pairs an optional lease with an error
 * string.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// Security boundary for optional AI prompt attachments. The browser may propose only
/// a file name and content type; Connect derives the kind from the extension and rejects
/// content types that contradict it.
/// </summary>
internal static partial class AiPromptAttachmentPolicy
{
    private const int MaxSafeNameLength = 80;

    /// <summary>
    /// Lookup ignores case. Source extensions differ in kind: c and cpp are Text, while h, cs and
    /// st are File. So a .cs upload passes with any non-executable content type.
    /// </summary>
    private static readonly Dictionary<string, AiPromptAttachmentKind> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpg"] = AiPromptAttachmentKind.Image,
        ["jpeg"] = AiPromptAttachmentKind.Image,
        ["png"] = AiPromptAttachmentKind.Image,
        ["gif"] = AiPromptAttachmentKind.Image,
        ["webp"] = AiPromptAttachmentKind.Image,
        ["txt"] = AiPromptAttachmentKind.Text,
        ["log"] = AiPromptAttachmentKind.Text,
        ["json"] = AiPromptAttachmentKind.Text,
        ["csv"] = AiPromptAttachmentKind.Text,
        ["tsv"] = AiPromptAttachmentKind.Text,
        ["xml"] = AiPromptAttachmentKind.Text,
        ["yml"] = AiPromptAttachmentKind.Text,
        ["yaml"] = AiPromptAttachmentKind.Text,
        ["md"] = AiPromptAttachmentKind.Text,
        ["c"] = AiPromptAttachmentKind.Text,
        ["cpp"] = AiPromptAttachmentKind.Text,
        ["h"] = AiPromptAttachmentKind.File,
        ["cs"] = AiPromptAttachmentKind.File,
        ["st"] = AiPromptAttachmentKind.File,
        ["pdf"] = AiPromptAttachmentKind.File,
        ["doc"] = AiPromptAttachmentKind.File,
        ["docx"] = AiPromptAttachmentKind.File,
        ["odt"] = AiPromptAttachmentKind.File,
        ["xls"] = AiPromptAttachmentKind.File,
        ["xlsx"] = AiPromptAttachmentKind.File,
        ["ods"] = AiPromptAttachmentKind.File,
        ["ppt"] = AiPromptAttachmentKind.File,
        ["pptx"] = AiPromptAttachmentKind.File
    };

    /// <summary>
    /// These types are refused for every extension. They are checked after the empty and
    /// octet-stream shortcut, so they matter only when declared explicitly.
    /// </summary>
    private static readonly string[] ExecutableMimeTypes =
    [
        "application/x-executable",
        "application/x-msdownload",
        "application/vnd.microsoft.portable-executable",
        "application/x-dosexec",
        "application/x-msdos-program",
        "application/x-sharedlib",
        "application/x-mach-binary",
        "application/x-elf",
        "application/java-archive",
        "application/x-dmg",
        "application/zip",
        "application/x-sh",
        "application/x-msi"
    ];

    internal static bool TryCanonicalId(string? value, out string canonical)
    {
        canonical = string.Empty;
        // The length check plus format "D" allow only the 8-4-4-4-12 hyphenated form; braced or
        // unhyphenated GUIDs fail. Reformatting with "D" lowercases the hex digits.
        if (string.IsNullOrEmpty(value) || value.Length != 36) return false;
        if (!Guid.TryParseExact(value, "D", out var parsed)) return false;
        canonical = parsed.ToString("D");
        return true;
    }

    internal static bool TryClassify(string name, string? contentType, out AiPromptAttachmentKind kind, out string extension)
    {
        // On failure kind is still Image, so callers must rely on the return value, not the out
        // parameter.
        kind = AiPromptAttachmentKind.Image;
        extension = string.Empty;
        var dot = name.LastIndexOf('.');
        // Uses the last dot, so "a.tar.png" yields "png". Rejects names with no dot, a
        // leading-dot-only name such as ".png", and a trailing dot such as "report.".
        if (dot <= 0 || dot == name.Length - 1) return false;
        extension = name[(dot + 1)..].ToLowerInvariant();
        if (!Extensions.TryGetValue(extension, out kind)) return false;

        // Parameters after ';' are dropped and case is folded: "Text/Plain; charset=utf-8" becomes
        // "text/plain".
        var normalized = (contentType ?? string.Empty)
            .Split(';')[0]
            .Trim()
            .ToLowerInvariant();
        // A missing or generic content type is accepted on the extension alone.
        if (normalized.Length == 0 || normalized == "application/octet-stream") return true;
        if (ExecutableMimeTypes.Contains(normalized)) return false;

        // Image needs an image/ type, and Text needs a text/ type or one of the listed types. File
        // accepts anything not already refused. For example, "photo.png" declared as "text/plain"
        // fails.
        return kind switch
        {
            AiPromptAttachmentKind.Image => normalized.StartsWith("image/", StringComparison.Ordinal),
            AiPromptAttachmentKind.Text => normalized.StartsWith("text/", StringComparison.Ordinal)
                || normalized is "application/json" or "application/xml" or "application/csv" or "application/x-yaml"
                    or "application/yaml",
            _ => true
        };
    }
}

internal sealed class AiPromptConversationLease
{
    private int _released;
    internal AiPromptConversationLease(string conversationId, string tabId)
    {
        ConversationId = conversationId;
        TabId = tabId;
    }
    internal string ConversationId { get; }
    internal string TabId { get; }
    /// <summary>
    /// Exchange stores 1 and returns the previous value, so only the first caller gets true, even
    /// across threads.
    /// </summary>
    internal bool TryMarkReleased() => Interlocked.Exchange(ref _released, 1) == 0;
}

internal sealed record AiPromptAcquireResult(AiPromptConversationLease? Lease, string Error)
{
    /// <summary>
    /// Success depends only on the lease being present; Error is not consulted.
    /// </summary>
    internal bool Ok => Lease is not null;
}
