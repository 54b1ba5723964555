namespace dalnebex.Connect.Diagnosis;

/// <summary>Keys of the fixed (not translated) names the ingestion uses for its files.</summary>
public enum LanguageText
{
    Diagnose_IndexFileName,
    Diagnose_SummaryFileName,
    Diagnose_MirrorManifestFileName,
    Diagnose_MirrorPageExtension,
}

/// <summary>
/// Texts of the documentation ingestion: file names (by <see cref="LanguageText"/>), the index
/// states reported by <see cref="PdfIngestionService.GetStatus"/> and the log message templates.
/// </summary>
public static class LanguageTexts
{
    /// <summary>
    /// Any key without a case here throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Localized(LanguageText text) => text switch
    {
        LanguageText.Diagnose_IndexFileName => "vector-index.json",
        LanguageText.Diagnose_SummaryFileName => "index-summary.json",
        LanguageText.Diagnose_MirrorManifestFileName => "mirror-manifest.json",
        LanguageText.Diagnose_MirrorPageExtension => ".md",
        _ => throw new ArgumentOutOfRangeException(nameof(text), text, null),
    };

    // Index states (DiagnoseIndexStatus.IndexState).
    public const string Diagnose_IndexBuilding = "building";
    /// <summary>
    /// These strings are the state values GetStatus reports, so changing one changes what callers
    /// receive.
    /// </summary>
    public const string Diagnose_IndexCorrupt = "corrupt";
    public const string Diagnose_IndexEmpty = "empty";
    public const string Diagnose_IndexMissing = "missing";
    public const string Diagnose_IndexReady = "ready";

    /// <summary>
    /// The startup error is appended straight after this prefix, so the trailing space is its
    /// separator.
    /// </summary>
    public const string Diagnose_BundleDamaged = "The RAG bundle is damaged: ";

    /// <summary>Category of documents directly in the documentation root.</summary>
    public const string Diagnose_CategoryRoot = "general";

    // Log message templates.
    public const string PdfIngestion_MigratedLegacyIndex = "Moved the documentation index from the comments folder to the runtime folder.";
    public const string PdfIngestion_MigrateLegacyFailed = "Could not move the old documentation index to the runtime folder.";
    /// <summary>
    /// The braces are structured-logging placeholders. They are filled in order from the arguments
    /// at each call site, so keep their number and order in step with those calls.
    /// </summary>
    public const string PdfIngestion_EmbeddingModelChanged = "The embedding model changed to {Model}; the documentation index is rebuilt.";
    public const string PdfIngestion_RemovedFromIndex = "Removed {File} from the documentation index (file deleted).";
    public const string PdfIngestion_ExtractFailed = "Could not extract the text of {File}.";
    public const string PdfIngestion_Indexed = "Indexed {File}: {Chunks} chunks.";
    public const string PdfIngestion_EmbedFailed = "Could not embed {File}; it stays out of the index until the next sync.";
    public const string PdfIngestion_PersistSummaryFailed = "Could not write the documentation index summary.";
    public const string PdfIngestion_EmbeddingProviderNotWired = "No embedding provider is configured for the documentation index.";
}
