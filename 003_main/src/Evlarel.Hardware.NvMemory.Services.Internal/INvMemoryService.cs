using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.NvMemory.Services.Internal
{
    /// <summary>
    /// Result of Initialize: where the area that persists a reset starts, and the largest size it
    /// offers, which can be compared with the size requested.
    /// </summary>
    public struct NvMemoryData
    {
        public RscPtr BaseAddress;

        public uint MaxSize;
    }

    /// <summary>
    /// Provide access to a memory area which persists a reset
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface INvMemoryService
    {
        /// <summary>
        /// Returns the base address and the max available size of the persistend memory area
        /// </summary>
        [RscMethod(1)]
        NvMemoryData Initialize(uint size);

        /// <summary>
        /// Release allocated ressources
        /// </summary>
        [RscMethod(2)]
        void Deinitialize();
    }
}
