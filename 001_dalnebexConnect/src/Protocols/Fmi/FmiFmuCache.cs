namespace dalnebex.Connect.Protocols.Fmi;

/// <summary>Result of importing an FMU into the cache.</summary>
public enum FmuImportStatus
{
    /// <summary>
    /// Created is the zero value, so an unassigned status reads as a new import.
    /// </summary>
    Created,
    CacheHit,
    TooLarge,
    ShaMismatch,
    Invalid,
    Empty,
}
