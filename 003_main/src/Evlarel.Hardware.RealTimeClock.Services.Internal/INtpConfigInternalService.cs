using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.RealTimeClock.Services.Internal
{
    /// <summary>
    /// This interface provides access to ntp configuration 
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface INtpConfigInternalService
    {
        /// <summary>
        /// Returns the maximum allowed ntp server in the global ntp config list
        /// </summary>
        /// <returns>Count of maximum ntp servers allowed</returns>
        [RscMethod(1)]
        uint GetMaxNtpServers();

        /// <summary>
        /// Reads the global ntp server list
        /// </summary>
        /// <param name="servers">Ntp global servers from config file</param>
        /// <returns>Error code</returns>
        [RscMethod(2)]
        NtpConfigError ReadNtpServers([MaxStringSize(512)] out string servers);

        /// <summary>
        /// Write ntp servers to /sys/config/ntp_cfg.conf
        /// </summary>
        /// <param name="servers">Ntp server list</param>
        /// <returns>Error code</returns>
        [RscMethod(3)]
        NtpConfigError WriteNtpServers([MaxStringSize(512)] string servers);
    }
}
