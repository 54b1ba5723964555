namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>The bridge control module of SolidCraft sync: module id, actions (compared lower-case), message
/// properties and log texts. The cadLive module forwards its SolidCraft requests with these actions.</summary>
internal static class SolidCraftBridgeModule
{
    /// <summary>
    /// The module id that forwarded cadLive requests address.
    /// </summary>
    public const string ModuleId = "solidCraft";

    /// <summary>
    /// Incoming actions are compared lower-case, so these constants must stay lower-case.
    /// </summary>
    public const string ActionConnect = "synccontrolstart";
    public const string ActionDisconnect = "synccontrolstop";
    public const string ActionResync = "synccontrolresync";
    public const string ActionResolve = "synccontrolidentityresolved";
    public const string ActionClear = "synccontrolidentityreset";

    public const string PropertyPort = "port";
    public const string PropertyOwnerEpoch = "docGen";
    /// <summary>The design the tab shows (path or name).</summary>
    public const string PropertyOpenFile = "designPath";
    /// <summary>The .smod file SolidCraft should open when it has to be started.</summary>
    public const string PropertyOpen = "openFile";
    /// <summary>True when the design is only a hint (the tab may follow a moved document).</summary>
    public const string PropertyOpen3d = "designIsHint";
    /// <summary>The body identities the tab last saw.</summary>
    public const string PropertyOpen3DFiles = "hintKeys";
    public const string PropertyIdentityId = "name";
    public const string PropertyIdentityComponent = "designUuid";

    /// <summary>
    /// The connection name goes between the prefix and the suffix to form the warning text.
    /// </summary>
    public const string MultiTabMessagePrefix = "Connection '";
    public const string MultiTabMessageSuffix = "' is already controlling the bridge.";
    public const string CrossTabLogMessage = "solidCraft SyncControl ignored: {Warning}";
    public const string EnableLogMessage = "solidCraft SyncControlStart ignored: SolidCraft sync is disabled in the configuration";
    public const string ActionLogMessage = "solidCraft SyncControl: unknown action {Action}";
    public const string ConnectLogMessage = "SolidCraft session {Id} started on port {Port} for {Design}";
}

/// <summary>Fixed texts of the SolidCraft tool descriptions.</summary>
internal static class ToolIds
{
    /// <summary>Names a session that was started without a design.</summary>
    public const string DescriptionSessionOnly = "(no design, session only)";
}
