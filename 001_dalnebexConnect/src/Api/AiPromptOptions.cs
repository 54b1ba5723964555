/*
 * Holds the settings for AI prompt runs, such as the work directory, CLI paths, allowed origins,
 * timeout and attachment limits, together with their defaults and static range checks. The
 * registered validator rejects a configuration when the attachment directory, or any of its
 * ancestors, holds a marker file or entry, and reports the first such ancestor it finds.
 */
using Microsoft.Extensions.Options;

namespace dalnebex.Connect.Api;

public sealed class AiPromptOptions
{
    private const string MarkerFile = "";
    private const string MarkerEntry = "";

    /// <summary>
    /// Returns the first directory, starting at the attachment directory itself and walking up to
    /// the filesystem root, that contains a marker. Returns null for blank input or when no
    /// directory along the way matches.
    /// </summary>
    internal static string? FindAttachmentDirectoryViolation(string? attachmentDirectory)
    {
        if (string.IsNullOrWhiteSpace(attachmentDirectory)) return null;
        for (var dir = new DirectoryInfo(Path.GetFullPath(attachmentDirectory)); dir is not null; dir = dir.Parent)
        {
            var path = dir.FullName;
            // A marker is only looked for when its name is non-empty. The entry marker matches
            // either a directory or a file with that name.
            if (MarkerFile.Length > 0 && File.Exists(Path.Combine(path, MarkerFile))
                || MarkerEntry.Length > 0 && (Directory.Exists(Path.Combine(path, MarkerEntry))
                || File.Exists(Path.Combine(path, MarkerEntry))))
                return path;
        }
        return null;
    }

    internal static string AttachmentDirectoryMessage(string attachmentDirectory, string offender) =>
        $"{Path.GetFullPath(attachmentDirectory)}{offender}";

    /// <summary>
    /// Both bounds are inclusive, so 1 second and exactly 4 hours pass, and the default of 30
    /// minutes is inside the range.
    /// </summary>
    internal static bool IsValidTimeout(TimeSpan timeout) =>
        timeout >= TimeSpan.FromSeconds(1) && timeout <= TimeSpan.FromHours(4);

    /// <summary>
    /// The totals must be at least the per-item limits. The defaults pass: 8 attachments, 25 MiB
    /// each, 100 MiB in total (≤ 1 GiB), 64 KiB inline per item and 256 KiB inline in total.
    /// </summary>
    internal static bool IsValidAttachmentLimits(AiPromptOptions o) =>
        o.MaxAttachments >= 1 && o.MaxAttachments <= 64
        && o.MaxAttachmentBytes >= 1
        && o.MaxTotalAttachmentBytes >= o.MaxAttachmentBytes
        && o.MaxTotalAttachmentBytes <= 1024L * 1024 * 1024
        && o.MaxInlineTextBytes >= 0
        && o.MaxInlineTextTotalBytes >= o.MaxInlineTextBytes
        && o.AttachmentRetentionHours >= 1;

    public bool Enabled { get; set; } = true;
    public string WorkDir { get; set; } = "";
    public string ClaudePath { get; set; } = "";
    public string CodexPath { get; set; } = "";
    public string[] AllowedOrigins { get; set; } = [""];
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(30);
    public int MaxAttachments { get; set; } = 8;
    public long MaxAttachmentBytes { get; set; } = 25L * 1024 * 1024;
    public long MaxTotalAttachmentBytes { get; set; } = 100L * 1024 * 1024;
    public int MaxInlineTextBytes { get; set; } = 64 * 1024;
    public int MaxInlineTextTotalBytes { get; set; } = 256 * 1024;
    public int AttachmentRetentionHours { get; set; } = 24;
    public string AttachmentDirectory { get; set; } = "";
}

internal sealed class AiPromptOptionsValidator : IValidateOptions<AiPromptOptions>
{
    public ValidateOptionsResult Validate(string? name, AiPromptOptions options)
    {
        var offender = AiPromptOptions.FindAttachmentDirectoryViolation(options.AttachmentDirectory);
        if (offender is not null)
            return ValidateOptionsResult.Fail(AiPromptOptions.AttachmentDirectoryMessage(options.AttachmentDirectory, offender));
        return ValidateOptionsResult.Success;
    }
}
