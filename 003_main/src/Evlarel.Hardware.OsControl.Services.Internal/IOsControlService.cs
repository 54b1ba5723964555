using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Hardware.Commons.Modules;

namespace Evlarel.Hardware.OsControl.Services.Internal
{
    /// <summary>
    /// Defines Firmware Control service
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IOsControlService
    {
        /// <summary>
        /// Rebooter - forces the complete system to reset to ready.
        /// </summary>
        [RscMethod(1)]
        void Reboot();

        /// <summary>
        /// Resets the controller back to factory defaults and optionally clears persisted user data
        /// </summary>
        /// <param name="factoryResetType">The respective reset type setting/manner</param>
        /// <returns>Error code or success indicator</returns>
        [RscMethod(2)]
        AccessErrorCode ResetToFactoryDefaults(FactoryResetType factoryResetType);
        
        /// <summary>
        /// Starts the power down procedure of a controlled shutdown
        /// </summary>
        [RscMethod(3)]
        void PowerDown();

        /// <summary>
        /// Closes and restarts all running processes.
        /// </summary>
        [RscMethod(4)]
        void Restart();

        /// <summary>
        ///     Determines whether factory default reset is supported on the controller
        /// </summary>
        /// <param name="factoryResetType">The respective reset type setting/manner</param>
        /// <returns>Is factory reset supported or not</returns>
        [RscMethod(5)]
        bool ResetToFactoryDefaultsSupported(FactoryResetType factoryResetType);
    }
}
