namespace dalnebex.Connect.Core;

/// <summary>
/// Op names of <c>POST /api/config/ops</c>. The creating ops start with <c>signal.create</c> or
/// <c>config.create</c>; the API re-reads mirror warnings after those.
/// </summary>
public static class ConfigOpNames
{
    public const string SignalUpsert = "signal.createOrUpdate";
    public const string SignalRemove = "signal.remove";
    public const string InterfaceAdd = "config.createInterface";
    public const string InterfacePatch = "interface.patch";
    public const string InterfaceReplace = "interface.replace";
    public const string InterfaceRemove = "interface.remove";
    public const string InterfacePatchInPlace = "interface.patchInPlace";
    public const string ContainerReplace = "signals.replace";
    public const string MirrorUpsert = "mirror.upsert";
    public const string MirrorRemove = "mirror.remove";
    public const string MappingUpsert = "mapping.upsert";
    public const string MappingRemove = "mapping.remove";
}

/// <summary>Outcome word of one op in the results.</summary>
public static class ConfigOpStatus
{
    public const string Added = "added";
    public const string Updated = "updated";
    public const string Removed = "removed";
    public const string Unchanged = "unchanged";
    public const string Rejected = "rejected";
}
