using System;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>A joint in the assembly tree. Carries the joint id, the
/// type/flag fields, and the pass-through original JSON node under
/// <see cref="Payload"/>.
///
/// Storing the payload verbatim keeps fields this type does not model intact
/// for the round trip.</summary>
internal sealed record ScJoint(
    int Id,
    string Name,
    string Type,
    int A,
    int B,
    bool Suppressed,
    JsonObject Payload)
{
    /// <summary>Stable string identifier the host stores; defaults to the joint id
    /// formatted with the invariant culture.</summary>
    public string SourceId { get; init; } = Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
