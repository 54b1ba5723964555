/*
 * Guards license-store writes with an exclusive lock file and keeps a time observation running in
 * the background. Acquire keeps retrying to open license.mutation.lock with no sharing, backing
 * off until it gets the handle or the timeout runs out. The returned object holds the file open
 * until it is disposed, so callers must dispose it to let the next writer in. The worker calls
 * GetEffectiveNow on an hourly timer and once more when the host stops it. The file also holds the
 * result and snapshot records the store exchanges.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace dalnebex.Connect.Licensing
{
    public sealed record LicenseStoreInitializationResult(
        LicenseStoreInitializationKind Kind,
        string? Error = null);

    public sealed record LicenseStoreSnapshot(
        LicenseClaims? Claims,
        string? MaskedKey,
        string? Error,
        LicenseRegistrationState? Registration,
        string? RegistrationError);

    /// <summary>
    /// Registration progress as a record; Status reads "pending" unless an initializer sets another
    /// value.
    /// </summary>
    public sealed record LicenseRegistrationState
    {
        public string? RequestId { get; init; }
        public string? Email { get; init; }
        public DateTimeOffset StartedAt { get; init; }
        public bool Submitted { get; init; }
        public bool ProductUpdatesConsent { get; init; }
        public string? TermsVersion { get; init; }

        public string Status { get; init; } = "pending";
        public string? Error { get; init; }
    }

    /// <summary>Serializes license writers through an exclusive lock file.</summary>
    internal sealed class LicenseStoreMutationLock : IDisposable
    {
        private readonly FileStream stream;

        private LicenseStoreMutationLock(FileStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Returns null rather than throwing when the lock is still held after the timeout. Even a
        /// zero timeout makes one open attempt before giving up.
        /// </summary>
        internal static LicenseStoreMutationLock? Acquire(
            string directory, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // The ownership check runs before the directory is created, not after.
            LicenseDirectoryLock.EnsureOwnership(directory);
            Directory.CreateDirectory(directory);
            var deadline = System.Diagnostics.Stopwatch.StartNew();
            var delayMs = 25;
            while (true)
            {
                // Checked on each pass, so a wait that a cancellation cut short surfaces here as
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return new LicenseStoreMutationLock(new FileStream(
                        Path.Combine(directory, "license.mutation.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                catch (IOException exception)
                    when (IsContention(exception))
                {
                    var remaining = timeout - deadline.Elapsed;
                    if (remaining <= TimeSpan.Zero) return null;
                    // Sleeps no longer than the time left and wakes early if the token is
                    // cancelled. Successive delays run 25, 50, 100, 200, 200 ms, capped by the
                    // next line.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(
                        Math.Min(delayMs, remaining.TotalMilliseconds)));
                    delayMs = Math.Min(delayMs * 2, 200);
                }
            }
        }

        /// <summary>
        /// Only IOExceptions whose HResult has 11, 32 or 33 in its low 16 bits count as contention.
        /// Any other IO error escapes Acquire unretried.
        /// </summary>
        private static bool IsContention(IOException exception)
        {
            var win32 = exception.HResult & 0xFFFF;
            return win32 is 11 or 32 or 33;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Background service that polls <see cref="LicenseStore.GetEffectiveNow"/> hourly so
    /// the persisted wall-clock high watermark keeps advancing while the license is held.
    /// </summary>
    public sealed class LicenseTimeFloorWorker : BackgroundService
    {
        private readonly LicenseStore store;

        public LicenseTimeFloorWorker(LicenseStore store)
        {
            this.store = store;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    // The result is discarded; the call is made only for its effect inside the
                    // store.
                    store.GetEffectiveNow();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Normal shutdown — exit the loop without rethrowing.
            }
        }

        /// <summary>
        /// Records a final time observation before the host stops the service.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Runs before base.StopAsync cancels ExecuteAsync, so a final observation is recorded
            // even if the next timer tick never comes.
            store.GetEffectiveNow();
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
