using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// One identity question with its candidate answers.
/// </summary>
internal sealed record ScIdentityQuestion(
  string Name,
  IReadOnlyList<(string Label, string Detail)> Candidates);

/// <summary>
/// One problem found while resolving identities: a code, a detail, and the names it concerns.
/// Record equality compares Names by list reference, not by content, so two problems with equal
/// names lists may still differ.
/// </summary>
internal sealed record ScIdentityProblem(string Code, string Detail, IReadOnlyList<string> Names);

/// <summary>
/// Outcome of an identity resolution: the chosen uuid per robot name, the uuids kept
/// unchanged, and what remains.
/// </summary>
internal sealed class ScIdentityResult
{
  /// <summary>Mapping robot name to its controller uuid.</summary>
  public required IReadOnlyDictionary<string, string> UuidOfName { get; init; }

  /// <summary>Existing uuids that are kept unchanged.</summary>
  public required IReadOnlySet<string> FrozenUuids { get; init; }

  /// <summary>Questions still unanswered.</summary>
  public required IReadOnlyList<ScIdentityQuestion> Questions { get; init; }

  /// <summary>Problems found during resolution.</summary>
  public required IReadOnlyList<ScIdentityProblem> Problems { get; init; }

  /// <summary>The design differs from the stored one.</summary>
  public required bool DiffersFromDesign { get; init; }
}
