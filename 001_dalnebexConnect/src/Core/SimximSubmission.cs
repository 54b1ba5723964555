/*
 * Declares immutable records for an index of entries with counts of skipped, license-excluded and
 * rate-limited items, and a dataset, commit and asset submission triple.
 */
using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Core;

public sealed record SimReadyIndexEntry(string Id, string Name, string Vendor, string Dataset, string Commit,
    string Asset, string License, string PackageId);

public sealed record SimReadyIndex(IReadOnlyList<SimReadyIndexEntry> Entries, int Skipped, int ExcludedLicense,
    DateTime BuiltAt, string RepoCommit, int RateLimited = 0);

public sealed record SimReadySubmission(string Dataset, string Commit, string Asset);
