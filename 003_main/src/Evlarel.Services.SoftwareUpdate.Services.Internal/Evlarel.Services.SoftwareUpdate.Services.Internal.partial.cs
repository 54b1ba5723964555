#pragma warning disable 108
namespace Evlarel.Services.SoftwareUpdate.Services.Internal
{
    
    /// <summary>
    /// Entry returned by GetComponents. Id has the same 512-character cap as the componentId
    /// parameters of ISoftwareUpdateService.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct Component
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Id;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Name;
    }
    
    /// <summary>
    /// Addresses software by SoftwareKind and name, while ISoftwareUpdateService addresses it by
    /// updaterName and componentId. Unlike the other services in these files, it carries no
    /// WbmAttribute.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.RscServiceAttribute(@"Evlarel")]
    public interface ISoftwareManagerService
    {
        /// <summary>
        /// For each returned entry, HasCurrent and HasPending report which of its two manifests
        /// hold data.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)1)]
        SoftwareInformation[] GetSoftwareList();
        
        /// <summary>
        /// Gets Software package data
        /// </summary>
        /// <returns>
        /// returns status code of software information or error details on fail
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name
        /// </param>
        /// <param name="information">
        /// information Object of SoftwareInformation in which values will be filled
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)2)]
        StatusCode GetSoftwareInformation(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name, out SoftwareInformation information);
        
        /// <summary>
        /// Gets Software update status
        /// </summary>
        /// <returns>
        /// returns status code or error details on fail
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name
        /// </param>
        /// <param name="state">
        /// represent state value
        /// </param>
        /// <param name="updateStatus">
        /// represent update status value
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)3)]
        StatusCode GetStatus(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name, out InstallationState state, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] out string updateStatus);
        
        /// <summary>
        /// Sets software pacakge data
        /// </summary>
        /// <returns>
        /// returns code or error details on fail
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name
        /// </param>
        /// <param name="fileName">
        /// file to update
        /// </param>
        /// <param name="errorMessage">
        /// error details
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)4)]
        StatusCode SetSoftwarePackage(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string fileName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] out string errorMessage);
        
        /// <summary>
        /// Installs the software pacakage
        /// </summary>
        /// <returns>
        /// returns code or error details on fail
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)5)]
        StatusCode InstallSoftwarePackage(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name);
        
        /// <summary>
        /// Uninstall the software pacakage
        /// </summary>
        /// <returns>
        /// returns code or error details on fail
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)6)]
        StatusCode UninstallSoftwarePackage(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name);
        
        /// <summary>
        /// Updates Software package
        /// </summary>
        /// <returns>
        /// returns status code or error in case of failure
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name of software
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)7)]
        StatusCode UpdateSoftwarePackage(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name);
        
        /// <summary>
        /// Resumes the file transfer if update failed and enter failed state on last attempt to recover from file transfer error.
        /// </summary>
        /// <returns>
        /// returns status code or error message in case of failure
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name of software
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)8)]
        StatusCode Resume(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name);
        
        /// <summary>
        /// Clears software file transferred
        /// </summary>
        /// <returns>
        /// returns status code or error message in case of failure
        /// </returns>
        /// <param name="kind">
        /// kind type of software
        /// </param>
        /// <param name="name">
        /// Name of software
        /// </param>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)9)]
        StatusCode Clear(SoftwareKind kind, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string name);
    }
    
    /// <summary>
    /// Service for managing the local software.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.RscServiceAttribute(@"Evlarel")]
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public interface ISoftwareUpdateService
    {
        /// <summary>
        /// Returns the names of the registered software updaters.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)1)]
        [return: global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        string[] GetUpdaterList();
        
        /// <summary>
        /// Gets the update capabilities of a software updater.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)2)]
        StatusCode GetUpdaterCapabilities([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, out UpdaterCapabilities capabilities);
        
        /// <summary>
        /// Gets the update behavior of a component using the software updater specified.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)3)]
        StatusCode GetUpdateBehavior([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string manufacturerUri, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string softwareRevision, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string[] patchIdentifiers, out UpdateBehavior updateBehavior);
        
        /// <summary>
        /// Gets the status of the software being updated (only current updates are checked).
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)4)]
        StatusCode GetStatus([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, out SoftwareUpdateStatus status);
        
        /// <summary>
        /// Gets the software version in the current, fallback, or pending version file.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)5)]
        StatusCode GetSoftwareVersion([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, SoftwareVersionFileType fileType, out SoftwareVersionType version);
        
        /// <summary>
        /// Set the software update package on the target host or device.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)6)]
        StatusCode SetSoftwarePackage([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, SoftwareVersionFileType fileType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string fileName, bool async, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] out string errorMessage);
        
        /// <summary>
        /// Takes the same updater, component, file type and fileName as SetSoftwarePackage, but has
        /// no async flag and no errorMessage out parameter. The StatusCode is its only failure
        /// report.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)7)]
        StatusCode GetSoftwarePackage([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, SoftwareVersionFileType fileType, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string fileName);
        
        /// <summary>
        /// Execute prepare-for-update procedure for a given component. Includes the following steps:
        /// 
        /// 1) resume software file transfer if it was aborted or failed, enter failed state if transfer failed 'once again'.
        /// 2) unzip any gzip or zip package.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)8)]
        StatusCode Prepare([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// Aborts the file transfer of a software update file to the target, if possible
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)9)]
        StatusCode Abort([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// If an update has been prepared and the file transfer has been interrupted, ResumePrepare() will resume the preparation to complete the file transfer process.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)10)]
        StatusCode ResumePrepare([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// Provide a key for opening confidential software files. This method stores the provided key in memory.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)11)]
        StatusCode SetUpdateKey([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] global::System.Security.SecureString updateKey);
        
        /// <summary>
        /// Set an installation delay. Note that using this method while an installation is already in progress has no effect.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)12)]
        StatusCode SetInstallationDelay([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, long installationDelay);
        
        /// <summary>
        /// Get the current value of the installation delay. Note that using this method while an installation is already in progress has no effect.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)13)]
        long GetInstallationDelay([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// Install a prepared software package. This method call is non-blocking (it will return immediately).
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)14)]
        StatusCode InstallSoftwarePackage([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string manufacturerUri, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string softwareRevision, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string[] patchIdentifiers, bool autoResumePrepareForUpdate);
        
        /// <summary>
        /// Resume a software installation.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)15)]
        StatusCode ResumeInstall([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// Gets the current configuration of the confirmation timeout.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)16)]
        long GetConfirmationTimeout();
        
        /// <summary>
        /// Sets the configuration of the confirmation timeout.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)17)]
        StatusCode SetConfirmationTimeout([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, long timeout);
        
        /// <summary>
        /// Confirm that the currently executed software is operational.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)18)]
        StatusCode Confirm();
        /// <summary>
        /// Takes no updaterName or componentId, so it gives one answer for the service rather than
        /// one per component. The per-component prepare state is StateOfPrepareForUpdate in
        /// SoftwareUpdateStatus.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)19)]
        bool IsPreparedForUpdate();
        
        /// <summary>
        /// Forces to execute the prepare from idle or failed state of the update file transfer.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)20)]
        StatusCode ForcePrepare([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId);
        
        /// <summary>
        /// Clear a downloaded software update package that was set previously using SetSoftwarePackage().
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)21)]
        StatusCode Clear([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, SoftwareVersionFileType fileType);
        
        /// <summary>
        /// Enumerate software update components that can be updated by this software updater.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)22)]
        Component[] GetComponents([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName);
        
        /// <summary>
        /// Retrieve the status of a transfer.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.RscMethodAttribute((short)23)]
        StatusCode GetTransferStatus([global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)] string updaterName, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] string componentId, [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)] out string errorMessage);
    }
    
    /// <summary>
    /// Software installation state
    /// </summary>
    public enum InstallationState
    {
        /// <summary>
        /// Idle is 0, so it is the default of StateOfInstallation in a fresh SoftwareUpdateStatus.
        /// </summary>
        Idle = 0,
        Installing = 1,
        Error = 2,
    }
    
    /// <summary>
    /// Package description carried by SoftwareInformation. The text caps differ by field:
    /// ManifestVersion, PackageType and SerialNumber allow 64 characters, and the rest allow 512.
    /// Like SoftwareInformation, it has no WbmAttribute.
    /// </summary>
    public struct Manifest
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        public string ManifestVersion;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Name;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Manufacturer;
        /// <summary>
        /// Same 512-character cap as the manufacturerUri argument of GetUpdateBehavior and
        /// InstallSoftwarePackage.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string ManufacturerUri;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string ProductCode;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        public string PackageType;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(64)]
        public string SerialNumber;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Model;
        /// <summary>
        /// Same 512-character cap as the softwareRevision argument of GetUpdateBehavior and
        /// InstallSoftwarePackage.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string SoftwareRevision;
        /// <summary>
        /// A DateTime field defaults to DateTime.MinValue when it is not filled in.
        /// </summary>
        public global::System.DateTime ReleaseDate;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Description;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string[] TargetProductCodes;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string TargetFirmwareRevision;
        public UpdateBehavior Behavior;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public Tag[] Tags;
        /// <summary>
        /// Being a struct, this is never null. Only its string fields can be null or empty.
        /// </summary>
        public PackageEncryption Encryption;
    }
    
    /// <summary>
    /// Encryption details of a package. MediaType is capped at 256 characters, and Filename and
    /// DetachedFilename at 512.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct PackageEncryption
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(256)]
        public string MediaType;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Filename;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string DetachedFilename;
    }
    
    /// <summary>
    /// Prepare for update state
    /// </summary>
    public enum PrepareForUpdateState
    {
        /// <summary>
        /// Idle is 0 and therefore the default. The numbers are labels for equality checks.
        /// Resuming has the highest number, so a larger value need not mean further progress.
        /// </summary>
        Idle = 0,
        Preparing = 1,
        PreparedForUpdate = 2,
        Resuming = 3,
    }
    
    /// <summary>
    /// Manifest is a struct and can never be null. HasCurrent and HasPending are therefore the only
    /// way to tell a missing manifest from an empty one.
    /// </summary>
    public struct SoftwareInformation
    {
        /// <summary>
        /// Name
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Name;
        public SoftwareKind Kind;
        /// <summary>
        /// Check this before reading CurrentManifest.
        /// </summary>
        public bool HasCurrent;
        public Manifest CurrentManifest;
        /// <summary>
        /// Check this before reading PendingManifest.
        /// </summary>
        public bool HasPending;
        public Manifest PendingManifest;
    }
    
    /// <summary>
    /// SoftwareKind
    /// </summary>
    public enum SoftwareKind
    {
        /// <summary>
        /// None is 0, so it is the default of SoftwareInformation.Kind.
        /// </summary>
        None = 0,
        /// <summary>
        /// could be vnc, vpn,sure wav access
        /// </summary>
        Configuration = 1,
        PlcNextEngineerProject = 2,
    }
    
    /// <summary>
    /// Per-component result of ISoftwareUpdateService.GetStatus. It carries the prepare state and
    /// the installation state in one reply.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct SoftwareUpdateStatus
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string UpdateStatus;
        public PrepareForUpdateState StateOfPrepareForUpdate;
        public int PercentCompleteOfInstallation;
        public InstallationState StateOfInstallation;
        public bool WaitingForConfirm;
    }
    
    /// <summary>
    /// Chooses which of the three version files a call reads, sets or clears. Current is 0 and
    /// therefore default(SoftwareVersionFileType).
    /// </summary>
    public enum SoftwareVersionFileType
    {
        Current = 0,
        Pending = 1,
        Fallback = 2,
    }
    
    /// <summary>
    /// Version data returned by GetSoftwareVersion for the chosen SoftwareVersionFileType.
    /// Manufacturer, ManufacturerUri, SoftwareRevision and ReleaseDate also appear in Manifest,
    /// with the same 512-character caps on the strings.
    /// </summary>
    [global::Evlarel.Base.Rsc.Commons.Services.WbmAttribute()]
    public struct SoftwareVersionType
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Manufacturer;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string ManufacturerUri;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string SoftwareRevision;
        /// <summary>
        /// Same 512-character cap as the patchIdentifiers arguments of GetUpdateBehavior and
        /// InstallSoftwarePackage.
        /// </summary>
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string[] PatchIdentifiers;
        /// <summary>
        /// Defaults to DateTime.MinValue when it is not filled in.
        /// </summary>
        public global::System.DateTime ReleaseDate;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string ChangeLogReference;
    }
    

}
