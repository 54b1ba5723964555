using System;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>An occurrence (component instance) in the assembly tree: its id, name, the component it
/// instantiates, its parent (0 at the root) and its placement as a row-major matrix.</summary>
internal sealed record ScOccurrence(
    int Id,
    string Name,
    int Component,
    int Parent,
    double[] Matrix)
{
    /// <summary>Stable string identifier the host stores; defaults to the occurrence id
    /// formatted with the invariant culture.</summary>
    public string SourceId { get; init; } = Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
