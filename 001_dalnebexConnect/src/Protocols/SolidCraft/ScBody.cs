namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>A body with its name, identified by <see cref="Key"/>.
/// <see cref="SourceId"/> defaults to the key string of the body.</summary>
internal sealed record ScBody(ScBodyKey Key, string Name)
{
    /// <summary>
    /// Uses only the key string, so every occurrence of one body shares this default.
    /// </summary>
    public string SourceId { get; init; } = Key.Key;
}
