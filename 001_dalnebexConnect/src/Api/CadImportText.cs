namespace dalnebex.Connect.Api;

/// <summary>Texts and codes of the STEP import endpoints.</summary>
internal static class CadImportText
{
    public const string RateLimited = "Import rate limit exceeded. Try again later.";
    public const string NoPartFound = "No file was uploaded.";
    /// <summary>Followed by the extension and <see cref="ReexportSuffix"/>.</summary>
    public const string UploadFormatNotLiveConvertible = "Files of type '";
    public const string ReexportSuffix = "' cannot be converted live. Re-export the model as STEP (.step/.stp).";
    /// <summary>Followed by the quality label and <see cref="CacheKeySuffix"/>.</summary>
    public const string CacheKeyPrefix = "Invalid quality '";
    public const string CacheKeySuffix = "': only lower-case letters, digits, '-' and '_' (at most 32) are allowed.";
    /// <summary>Followed by the quality label and <see cref="CacheKeyRule"/>.</summary>
    public const string CacheKeyInvalid = "Unknown quality '";
    public const string CacheKeyRule = "'. Expected 'low', 'medium' or 'high', or positive 'lin' and 'ang' values.";
    public const string UploadEmpty = "Uploaded file is empty (0 bytes).";
    /// <summary>Followed by the job id and <see cref="JobNotFoundSuffix"/>.</summary>
    public const string JobNotFound = "Job '";
    public const string JobNotFoundSuffix = "' not found.";

    /// <summary>
    /// Job status strings go to clients as they stand, so changing them changes the response
    /// contract.
    /// </summary>
    public const string StatusDone = "done";
    public const string StatusFailed = "failed";
    public const string StatusRunning = "running";
    /// <summary>Prefix of the URL under which converted models are served.</summary>
    public const string StreamRvcPrefix = "/files/";

    /// <summary>
    /// Error codes are meant for machines to read and are kept apart from the human-readable texts.
    /// </summary>
    public const string ErrorCodeTooLargeByLicense = "cad_too_large_license";
    public const string ErrorCodeLimitExceeded = "cad_limit_exceeded";
    public const string ErrorTooLargeByLicense = "CAD file exceeds the license limit.";
    public const string ErrorTooLarge = "CAD file too large.";
    public const string PhaseLicense = "license";
    public const string ErrorCodeTooLargePhaseUpload = "upload";
    /// <summary>
    /// Content type used for problem-details error responses.
    /// </summary>
    public const string ProblemJsonContentType = "application/problem+json";
}
