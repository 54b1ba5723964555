namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>Geometry blob for one body, including the reference matrix as
/// exported, indexed by <see cref="Key"/>.</summary>
internal sealed record ScGeometry(
    ScBodyKey Key,
    double[] MatrixAtExport,
    string Sha256Raw,
    byte[] Data)
{
    /// <summary>Payload encoding; JSON by default.</summary>
    public string Format { get; init; } = "json";

    /// <summary>True if the payload exceeded the per-body size cap and was
    /// dropped.</summary>
    public bool TooLarge { get; init; }

    /// <summary>Pre-size hint, used for the size cap check before bytes are
    /// accumulated.</summary>
    public long? DeclaredBytes { get; init; }

    /// <summary>Optional colour string passed through from the header. Empty by
    /// default.</summary>
    public string Color { get; init; } = string.Empty;
}
