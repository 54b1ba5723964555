namespace dalnebex.Connect.Core;

/// <summary>
/// Fixed names of the profile catalog: the profile a live set falls into when no profile is active,
/// and the interface type the retired <c>simulation</c> type migrates to.
/// </summary>
public static class ProfileCatalog
{
    /// <summary>Name of the profile materialized from the live set when none is active.</summary>
    public const string ProgrammaticName = "Default";

    /// <summary>
    /// Canonical type id of the simulation collector. Types matching it case-insensitively are
    /// rewritten to this exact spelling on load.
    /// </summary>
    public const string TypeSimulationCollector = "simulation";
}
