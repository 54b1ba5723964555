namespace dalnebex.Connect.Core;

/// <summary>Atomic result of one managed runtime layout migration.</summary>
/// <param name="Outcome">Final migration outcome.</param>
/// <param name="CopiedFiles">Files copied into configuration and license locations.</param>
/// <param name="SkippedExistingFiles">Legacy files left untouched because destinations already existed.</param>
/// <param name="LeftBehindModels">NX EM model files outside the destination config subtree.</param>
public sealed record RuntimeMigrationResult(
    RuntimeMigrationOutcome Outcome,
    int CopiedFiles = 0,
    int SkippedExistingFiles = 0,
    int LeftBehindModels = 0);
