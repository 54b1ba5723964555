namespace Evlarel.Services.SoftwareUpdate.Services.Internal
{
    
    /// <summary>
    /// Update capabilities of a software updater
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct UpdaterCapabilities
    {
        public bool SupportsPrepare;
        public bool SupportsResume;
        public bool SupportsInstallationDelay;
        public bool SupportsConfirmation;
    }
}
