/*
 * Immutable records carry a sync preview (overwrite and delete entries per target and project) and
 * a status result that may include it.
 */
using System.Collections.Generic;

namespace dalnebex.Connect.Delivery;

public sealed record SyncPreview(
    string Target,
    string Project,
    IReadOnlyList<string> Overwrite,
    IReadOnlyList<string> Delete,
    string? Expectation = null);

/// <summary>
/// Preview defaults to null, so a result can carry only a status.
/// </summary>
public sealed record RepoSyncResult(string Status, SyncPreview? Preview = null);
