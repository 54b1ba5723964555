using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.ResourceMonitor.Services.Internal
{
    /// <summary>
    /// This service allows to get memory information from target board
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IMemoryService
    {
        /// <summary>
        /// Get percent value of used memory
        /// </summary>
        /// <returns>Percent value of memory used. Valid range (0 to 100)</returns>
        [RscMethod(1)]
        byte GetUsedMemoryPercent();

        /// <summary>
        /// This method is an alternative to getUsedMemoryPercent() method as Linux does 
        /// not immediately free memory assigned to a process, it is moved to the cache (buffer). 
        /// This makes sure the free memory is returned at a later point in time.The memory moved to cache is not lost, 
        /// as it is just moved again to free when required. This makes the computation of memory usage difficult.
        /// In Linux for every program, four values are assigned: virtual memory, resident memory, shared memory, code.
        /// getActualUsedMemoryPercent() method provides total actual used memory by subtracting 
        /// the cache and buffer used for read/write from the total memory.
        /// </summary>
        /// <returns>Percent value of memory used. Valid range (0 to 100)</returns>
        [RscMethod(2)]
        byte GetActualUsedMemoryPercent();
    }
}
