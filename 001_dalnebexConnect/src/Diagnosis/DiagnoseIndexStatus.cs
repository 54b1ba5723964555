/*
 * Immutable snapshot of the document index: state, sizes, embedding model and last sync outcome.
 */
namespace dalnebex.Connect.Diagnosis;

/// <summary>
/// Positional record, so equality compares every field by value.
/// </summary>
public sealed record DiagnoseIndexStatus(
    string IndexState,
    int Docs,
    int Chunks,
    int Dim,
    string EmbeddingModel,
    DateTime? LastSuccessfulSyncUtc,
    string? LastSyncError);
