namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>Stable pointer to a (body, occurrence) pair.
/// Stringifies as "occurrence/key".</summary>
internal readonly record struct ScBodyKey(int Occurrence, string Key)
{
    /// <summary>
    /// Occurrence 2 with key "abc" gives "2/abc", replacing the record's generated format.
    /// </summary>
    public override string ToString() => $"{Occurrence}/{Key}";
}
