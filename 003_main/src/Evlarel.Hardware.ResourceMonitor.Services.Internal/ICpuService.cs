using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.ResourceMonitor.Services.Internal
{
    /// <summary>
    /// This service allows to get cpu information from target board
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface ICpuService
    {
        /// <summary>
        /// Calculates the current cpu loads
        /// </summary>
        [RscMethod(1)]
        void CalculateCpuLoadsPercent();

        /// <summary>
        /// Get the number of available cpu cores
        /// </summary>
        /// <returns>Number of cores</returns>
        [RscMethod(2)]
        uint GetCoresCount();

        /// <summary>
        /// Gets the current cpu load of a cpu core
        /// </summary>
        /// <param name="coreIdx">The index of the cpu core. valid range: 0 to cores count - 1</param>
        /// <returns>Percent load. Valid range (0 to 100)</returns>
        [RscMethod(3)]
        byte GetCpuLoadPercent(uint coreIdx);
    }
}
