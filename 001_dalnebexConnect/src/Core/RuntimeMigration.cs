/*
 * Outcomes of a runtime migration, including when another workspace or process holds it.
 */
namespace dalnebex.Connect.Core;

public enum RuntimeMigrationOutcome { NotApplicable, Migrated, AlreadyDone, ClaimedByAnotherWorkspace, LockedByAnotherProcess }
