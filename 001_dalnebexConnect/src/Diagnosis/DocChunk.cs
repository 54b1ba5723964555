namespace dalnebex.Connect.Diagnosis;

// One retrievable passage from a converted source document.
public sealed record DocChunk(
    string SourceFile,
    string Title,
    string Category,
    int? Page,
    string Text,
    float[] Vector);
