/*
 * Outcomes of applying or replacing configuration, including revision mismatches.
 */
namespace dalnebex.Connect.Core;

public enum ConfigApplyOutcome { Committed, Unchanged, Rejected, RevisionMismatch }

public enum ConfigReplaceOutcome { Committed, RevisionMismatch, FailedAfterPersist, StoreRevisionMismatch }
