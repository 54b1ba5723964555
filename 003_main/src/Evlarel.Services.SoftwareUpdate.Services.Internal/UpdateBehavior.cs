namespace Evlarel.Services.SoftwareUpdate.Services.Internal
{
    
    /// <summary>
    /// Update behavior flags (OPC UA Part 100)
    /// </summary>
    [global::System.FlagsAttribute()]
    public enum UpdateBehavior
    {
        None = 0,
        KeepsParameters = 1,
        WillDisconnect = 2,
        RequiresPowerCycle = 4,
        WillReboot = 8,
        NeedsPreparation = 16,
    }
}
