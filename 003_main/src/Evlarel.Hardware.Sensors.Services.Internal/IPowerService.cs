using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.Sensors.Services.Internal
{
    /// <summary>
    /// This interface provides access to the power state
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IPowerService
    {
        /// <summary>
        /// Gets the event state of the power supply
        /// </summary>
        /// <returns> PowerEvent is FailUnderVoltage or PowerDown</returns>
        [RscMethod(1)]
        PowerState GetPowerState();

        /// <summary>
        /// Check if the device support power redundancy
        /// </summary>
        /// <returns> True, if the device support power redundancy</returns>
        [RscMethod(2)]
        bool RedundantPowerSupplySupported();

        /// <summary>
        /// Determines whether the specified power supply is on or off
        /// </summary>
        /// <param name="source"> Determine the specified power supply</param>
        /// <returns>
        /// On if power supply is on,
        /// Off if power supply is off or not available
        /// </returns>
        [RscMethod(3)]
        PowerSupplyStatus GetPowerStatusOf(PowerSupplySource source);
    }
}
