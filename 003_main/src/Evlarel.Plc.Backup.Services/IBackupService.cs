using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Backup.Services.Internal
{
    /// <summary>
    /// This interface provides access to the PLC backup and restore
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IBackupService
    {
        /// <summary>
        /// Backup the active PLC project by copying the active project boot file to the USB stick
        /// </summary>
        [RscMethod(1)]
        void BackupPlcProject();
        
        /// <summary>
        /// Restore the PLC project by copying the boot project from the USB stick to the PLC boot project internal project path
        /// </summary>
        [RscMethod(2)]
        void RestorePlcProject();
    }
}
