using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Hardware.Commons.Modules;

namespace Evlarel.Hardware.RealTimeClock.Services.Internal
{
    /// <summary>
    /// Sign is kept apart because Hours and Minutes are uint and cannot hold a negative value; an
    /// offset of minus five and a half hours is Negative, 5, 30.
    /// </summary>
    [WbmAttribute]
    public struct TimezoneOffset
    {
        /// <summary>
        /// None stands for no offset, which makes a default TimezoneOffset (None, 0, 0) a zero
        /// offset.
        /// </summary>
        public TimezoneSign Sign;

        public uint Hours;

        /// <summary>
        /// Minutes beyond the whole hours, so a half-hour offset has 30 here; uint does not stop
        /// values of 60 or more.
        /// </summary>
        public uint Minutes;
    }

    /// <summary>
    /// Zero is None, so a zero Sign agrees with zero Hours and Minutes.
    /// </summary>
    public enum TimezoneSign : uint
    {
        /// <summary>
        ///     No offset.
        /// </summary>
        None = 0,

        /// <summary>
        ///     Positive offset.
        /// </summary>
        Positive = 1,

        /// <summary>
        ///     Negative offset.
        /// </summary>
        Negative = 2
    }

    /// <summary>
    ///     This interface provides access to the software clock
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    [WbmAttribute]
    public interface IRtcService
    {
        /// <summary>
        ///     Set date/time on software clock.
        /// </summary>
        /// <param name="dateTime">Desired date/time</param>
        [RscMethod(1)]
        AccessErrorCode SetDateTime(DateTime dateTime);

        /// <summary>
        ///     Request actual date/time from software clock
        /// </summary>
        /// <returns>Actual Date/Time</returns>
        [RscMethod(2)]
        DateTime GetDateTime();

        /// <summary>
        ///     Request system up time.
        /// </summary>
        /// <returns>System up time in nanoseconds.</returns>
        [RscMethod(3)]
        ulong GetSystemUpTime();

        /// <summary>
        ///     Request system clock status.
        /// </summary>
        /// <returns>State of the system clock.</returns>
        [RscMethod(4)]
        bool CheckRtcStatus();

        /// <summary>
        ///     Gets the list of available timezones.
        /// </summary>
        /// <returns>Available timezones</returns>
        [RscMethod(5)]
        [return: MaxStringSize(512)]
        string[] GetTimezoneList();

        /// <summary>
        ///     Gets the currently configured timezone on device.
        /// </summary>
        /// <returns>Currently configured timezone</returns>
        [RscMethod(6)]
        [return: MaxStringSize(512)]
        string GetTimezone();

        /// <summary>
        ///     Gets the timezone offset of currently configured timezone
        /// </summary>
        /// <returns> Offset of timezone</returns>
        [RscMethod(7)]
        TimezoneOffset GetTimezoneOffset();

        /// <summary>
        ///     Sets desired timezone on device.
        /// </summary>
        /// <param name="timezone"> Desired timezone</param>
        /// <returns>AccessErrorCode</returns>
        [RscMethod(8)]
        AccessErrorCode SetTimezone([MaxStringSize(512)] string timezone);
    }
}
