using System.Text.Json;

namespace dalnebex.Connect.Cli;

/// <summary>Result of discovery+validation+read: the per-file matched paths, the batch members in order, and real on-disk bytes.</summary>
public sealed record RunTestsInput(IReadOnlyList<string> Files, IReadOnlyList<JsonElement> Cases, int TotalBytes);

/// <summary>
/// Carries only a message; no inner exception is kept.
/// </summary>
public sealed class RunTestsInputException(string message) : Exception(message);
