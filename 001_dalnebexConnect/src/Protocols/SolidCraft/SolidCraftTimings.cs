using System;

namespace dalnebex.Connect.Protocols.SolidCraft
{
    /// <summary>
    /// Every timing of the SolidCraft CAD observation source in one place.
    /// </summary>
    internal sealed record SolidCraftTimings(
        TimeSpan Poll,
        TimeSpan AppRetry,
        TimeSpan DeferredRetry,
        TimeSpan BridgeRetry,
        TimeSpan CallTimeout,
        TimeSpan ConnectTimeout,
        TimeSpan ResponseTimeout)
    {
        /// <summary>
        /// LaunchDeadline sits outside the constructor, so Production keeps its 45-second default
        /// unless a with-expression overrides it.
        /// </summary>
        public static SolidCraftTimings Production { get; } = new(
            Poll: TimeSpan.FromMilliseconds(250),
            AppRetry: TimeSpan.FromSeconds(2),
            DeferredRetry: TimeSpan.FromMilliseconds(500),
            BridgeRetry: TimeSpan.FromSeconds(2),
            CallTimeout: TimeSpan.FromSeconds(30),
            ConnectTimeout: TimeSpan.FromSeconds(2),
            ResponseTimeout: TimeSpan.FromSeconds(5));

        /// <summary>
        /// Deadline for the launch path; 45 seconds unless set otherwise.
        /// </summary>
        public TimeSpan LaunchDeadline { get; init; } = TimeSpan.FromSeconds(45);
    }
}
