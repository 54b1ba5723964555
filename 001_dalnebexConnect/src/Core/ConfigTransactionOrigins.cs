namespace dalnebex.Connect.Core;

/// <summary>
/// Names of the origins of a configuration transaction (<see cref="ConfigValidationProfile.Name"/>):
/// the save family carries the route that saved, the typed ops batch has one fixed name.
/// </summary>
public static class ConfigTransactionOrigins
{
    /// <summary>Prefix of a legacy route-named save (<c>save:&lt;route&gt;</c>).</summary>
    public const string SaveFamily = "save:";

    /// <summary>The typed ops batch (<c>POST /api/config/ops</c>).</summary>
    public const string ConfigOps = "config-ops";
}
