namespace dalnebex.Connect.Api;

/// <summary>Routes, media types and NDJSON event names of the AI prompt relay.</summary>
public static class AiPromptApiContract
{
    public const string RunPath = "/api/ai-prompt/run";
    public const string MessagePath = "/api/ai-prompt/message";
    public const string AttachmentsPath = "/api/ai-prompt/attachments/{conversationId}";
    public const string NdjsonMediaType = "application/x-ndjson";
    public const string NoStore = "no-store";
    public const string MessageStatusHeader = "X-AI-Prompt-Message-Status";
    public const string StatusEvent = "status";
    public const string FollowUpEvent = "follow_up";
    public const string DeliveredEvent = "delivered";
    public const string NotDeliveredEvent = "not_delivered";
    public const string QueuedEvent = "queued";
    /// <summary>The value of <c>rejected</c> in an attachment refusal: the attachments were refused as a whole.</summary>
    public const bool RejectedArray = true;
}

/// <summary>Reasons an attachment upload is refused.</summary>
public static class AiPromptDiagnosticCodes
{
    public const string TooManyAttachments = "too_many_attachments";
    public const string InvalidAttachmentDeclaration = "invalid_attachment_declaration";
    public const string AttachmentNameRejected = "attachment_name_rejected";
    public const string AttachmentFileTypeRejected = "attachment_file_type_rejected";
    public const string AttachmentPartLimitExceeded = "attachment_part_limit_exceeded";
    public const string AttachmentTotalLimitExceeded = "attachment_total_limit_exceeded";
    public const string UnknownAttachment = "unknown_attachment";
    public const string AttachmentSizeMismatch = "attachment_size_mismatch";
    public const string MissingDeclaredAttachment = "missing_declared_attachment";
    public const string AttachmentAlreadyExists = "attachment_already_exists";
    public const string MalformedUpload = "malformed_upload";
}

internal static class AiPromptBackendIds
{
    public const string Claude = "claude";
    public const string Codex = "codex";
}

internal static class SolidCraftMcp
{
    public const string ServerName = AiPromptToolScope.SolidCraftServerName;
}
