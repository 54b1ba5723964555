namespace Evlarel.Hardware.Commons.Modules
{
    /// <summary>
    ///     Result of a hardware access
    /// </summary>
    public enum AccessErrorCode : uint
    {
        /// <summary>
        ///     Access succeeded
        /// </summary>
        None = 0,

        /// <summary>
        ///     Invalid argument
        /// </summary>
        InvalidParameter = 1,

        /// <summary>
        ///     Operation not supported by the hardware
        /// </summary>
        NotSupported = 2,

        /// <summary>
        ///     Device or resource not accessible
        /// </summary>
        AccessFailed = 3,

        /// <summary>
        ///     Device did not answer in time
        /// </summary>
        Timeout = 4
    }
}
