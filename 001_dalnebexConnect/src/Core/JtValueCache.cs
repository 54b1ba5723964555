namespace dalnebex.Connect.Core;

/// <summary>Outcome of a JT payload submission.</summary>
public enum JtSubmitStatus { CacheHit, Accepted, TooLarge, Empty }

public enum StepSubmitStatus { CacheHit, Accepted, TooLarge, Empty }

/// <summary>
/// Unlike the JT and STEP statuses, USD has no TooLarge or Empty outcome.
/// </summary>
public enum UsdSubmitStatus { CacheHit, Accepted, QueueFull }
