/*
 * Serializes access to a license directory by holding an open handle on a lock file inside it,
 * shared for readers and exclusive otherwise. Acquire runs the ownership check first, then creates
 * the directory and opens the lock file. The ownership check acts only when the effective user ID
 * is 0, and then requires the nearest existing ancestor of the path to be owned by user 0.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dalnebex.Connect.Licensing;

public sealed class LicenseDirectoryBusyException : IOException
{
    public LicenseDirectoryBusyException(string directory, IOException inner)
        : base(LicenseDirectoryLockStrings.BusyPrefix + directory + LicenseDirectoryLockStrings.BusySuffix, inner) { }
}

public sealed class LicenseDirectoryOwnershipException : UnauthorizedAccessException
{
    public LicenseDirectoryOwnershipException() : base(LicenseDirectoryLockStrings.OwnershipDenied) { }
}

/// <summary>
/// Holds an open handle on the directory's lock file; Dispose releases it.
/// The lock file is never deleted.
/// </summary>
public sealed class LicenseDirectoryLock : IDisposable
{
    private readonly FileStream stream;

    private LicenseDirectoryLock(FileStream stream) => this.stream = stream;

    public static LicenseDirectoryLock Acquire(string directory,
        LicenseDirectoryLockMode mode = LicenseDirectoryLockMode.Exclusive,
        ILicenseDirectoryOwnership? ownership = null)
    {
        // Runs before CreateDirectory, so the ownership of what already exists is judged before
        // anything is created.
        EnsureOwnership(directory, ownership);
        Directory.CreateDirectory(directory);
        try
        {
            // Shared opens read-only and allows other readers, so several shared holders can
            // coexist; exclusive asks for read-write with no sharing, so it conflicts with any
            // other holder.
            var stream = new FileStream(
                Path.Combine(directory, LicenseDirectoryLockStrings.LockFileName),
                FileMode.OpenOrCreate,
                mode == LicenseDirectoryLockMode.Shared ? FileAccess.Read : FileAccess.ReadWrite,
                mode == LicenseDirectoryLockMode.Shared ? FileShare.Read : FileShare.None);
            return new LicenseDirectoryLock(stream);
        }
        catch (IOException exception)
        {
            // Every IOException from the open is reported as busy, not only a sharing conflict.
            throw new LicenseDirectoryBusyException(directory, exception);
        }
    }

    public static void EnsureOwnership(string directory, ILicenseDirectoryOwnership? ownership = null)
    {
        // Without a supplied checker, non-Linux platforms get null here, so the null-conditional
        // test below returns early and no check runs.
        ownership ??= OperatingSystem.IsLinux() ? new LinuxDirectoryOwnership() : null;
        if (ownership?.EffectiveUserId != 0) return;
        var full = Path.GetFullPath(directory);
        // Walks up to the nearest existing ancestor: for /a/b/c where only /a exists, /a is
        // checked; running out of parents throws.
        while (!Directory.Exists(full))
            full = Path.GetDirectoryName(full) ?? throw new UnauthorizedAccessException(LicenseDirectoryLockStrings.OwnershipDeniedRoot);
        if (ownership.GetOwnerUserId(full) != 0)
            throw new LicenseDirectoryOwnershipException();
    }

    public void Dispose() => stream.Dispose();

    private sealed class LinuxDirectoryOwnership : ILicenseDirectoryOwnership
    {
        [DllImport("libc", SetLastError = true)]
        private static extern uint geteuid();

        [DllImport("libc", SetLastError = true)]
        private static extern int statx(int directoryFd, string path, int flags, uint mask,
            out Statx stat);

        /// <summary>
        /// Sized to 256 bytes so the call has room for the whole record, though only the leading
        /// fields through the group ID are declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 256)]
        private struct Statx
        {
            public uint Mask;
            public uint BlockSize;
            public ulong Attributes;
            public uint LinkCount;
            public uint UserId;
            public uint GroupId;
        }

        public uint EffectiveUserId => geteuid();

        public uint GetOwnerUserId(string directory)
        {
            const uint statxUid = 0x00000008;
            // The path from EnsureOwnership is already absolute, so the directory descriptor does
            // not affect resolution; the call counts as failed unless the returned mask confirms
            // that the owner ID was filled in.
            if (statx(directoryFd: -100, directory, flags: 0, mask: statxUid, out var stat) != 0
                || (stat.Mask & statxUid) == 0)
            {
                throw new UnauthorizedAccessException(LicenseDirectoryLockStrings.OwnershipDeniedRoot,
                    new Win32Exception(Marshal.GetLastPInvokeError()));
            }
            return stat.UserId;
        }
    }
}
