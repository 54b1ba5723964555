/*
 * Tracks how much of a lease lifetime is left, counted from a send point recorded both as a
 * TimeProvider timestamp and as a UTC time. Every read takes the larger of the two elapsed
 * measures under a lock and keeps the largest ever seen.
 */
using System;

namespace dalnebex.Connect.Licensing
{
    // Deadline tracked against both the monotonic and the wall clock; elapsed time never goes back.
    internal sealed class LeaseDeadline
    {
        private readonly TimeSpan duration;
        private readonly TimeProvider time;
        private readonly long startedTicks;
        private readonly DateTimeOffset startedUtc;
        private TimeSpan elapsedFloor;
        public LeaseDeadline(TimeProvider time, long sentAt, DateTimeOffset sentUtc, int ttlSeconds)
        {
            this.time = time;
            startedTicks = sentAt;
            startedUtc = sentUtc;
            // Ten seconds are held back from the ttl. A ttl of 60 gives 50 seconds, and a ttl of
            // 10 or less is never Valid.
            duration = TimeSpan.FromSeconds(ttlSeconds - 10);
        }
        private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
        public TimeSpan Remaining
        {
            get
            {
                lock (this)
                {
                    var monotonic = time.GetElapsedTime(startedTicks);
                    var wall = time.GetUtcNow() - startedUtc;
                    // Monotonic 20s and wall 35s give a floor of 35s. If the wall clock is later
                    // set back, the floor stays at 35s.
                    elapsedFloor = Max(elapsedFloor, Max(monotonic, wall));
                    return duration - elapsedFloor;
                }
            }
        }
        public bool Valid => Remaining > TimeSpan.Zero;
        public DateTimeOffset Utc => time.GetUtcNow() + Max(Remaining, TimeSpan.Zero);
    }
}
