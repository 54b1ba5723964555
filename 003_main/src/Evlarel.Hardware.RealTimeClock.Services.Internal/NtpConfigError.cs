namespace Evlarel.Hardware.RealTimeClock.Services.Internal
{
    /// <summary>
    /// Result of reading or writing the ntp configuration
    /// </summary>
    public enum NtpConfigError : uint
    {
        /// <summary>
        /// No error
        /// </summary>
        None = 0,

        /// <summary>
        /// Config file could not be read
        /// </summary>
        ReadFailed = 1,

        /// <summary>
        /// Config file could not be written
        /// </summary>
        WriteFailed = 2,

        /// <summary>
        /// Server list is malformed
        /// </summary>
        InvalidFormat = 3,

        /// <summary>
        /// More servers than GetMaxNtpServers allows
        /// </summary>
        TooManyServers = 4
    }
}
