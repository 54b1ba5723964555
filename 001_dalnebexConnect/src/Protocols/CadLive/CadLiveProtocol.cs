/*
 * Holds one design snapshot as immutable init-only data: every object initializer must set the
 * required members, while source, frozen UUIDs, identity lists and warnings fall back to defaults
 * when omitted.
 */
using System.Text.Json.Nodes;
using dalnebex.Connect.Protocols.SolidCraft;

namespace dalnebex.Connect.Protocols.CadLive;

/// <summary>
/// Canonical oriented-bounding-box design state of one CAD design snapshot.
/// </summary>
internal class CadDesignState
{
    /// <summary>
    /// DesignId is the one identifying member that may stay null.
    /// </summary>
    public string? DesignId { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    /// <summary>
    /// Unset, Source takes the SolidCraft protocol's source constant.
    /// </summary>
    public string Source { get; init; } = SolidCraftProtocol.Source;
    public required long Revision { get; init; }
    public required IReadOnlyList<ScOccurrence> Occurrences { get; init; }
    public required IReadOnlyList<ScBody> Bodies { get; init; }
    public required IReadOnlyList<ScGeometry> Geometry { get; init; }
    public required IReadOnlyList<ScJoint> Joints { get; init; }
    public required JsonObject JointDiagnostics { get; init; }
    public required IReadOnlyList<ScBodyKey> AmbiguousKeys { get; init; }
    /// <summary>
    /// The default set compares UUIDs ordinally, so entries differing only in case stay distinct.
    /// </summary>
    public IReadOnlySet<string> FrozenUuids { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlyList<ScIdentityQuestion> IdentityQuestions { get; init; } = [];
    public IReadOnlyList<ScIdentityProblem> IdentityProblems { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
