using System.Management;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Licensing;

/// <summary>
/// Reads the fingerprint sources Linux exposes: the SoC/CPU serial, the DMI board serial and the serial of the
/// disk holding the root file system. Anything the kernel does not expose (or denies) reads as empty, so a
/// container or an unprivileged process usually yields an invalid fingerprint.
/// </summary>
public sealed class LinuxHardwareInfoProvider : IHardwareInfoProvider
{
    /// <summary>
    /// Every sysfs and procfs read is resolved relative to this root, so a prepared file tree can
    /// stand in for "/".
    /// </summary>
    private readonly string root;

    public LinuxHardwareInfoProvider(string root = "/")
    {
        this.root = root;
    }

    public string GetCpuId()
    {
        // The SoC serial is preferred. Otherwise the first "Serial" line of /proc/cpuinfo is used.
        var soc = Read("sys/devices/soc0/serial_number");
        if (soc.Length > 0) return soc;
        foreach (var line in ReadLines("proc/cpuinfo"))
        {
            var separator = line.IndexOf(':');
            // The key is trimmed and compared ignoring case. For example, "Serial\t\t: 0000abcd"
            // yields "0000abcd".
            if (separator > 0 && line[..separator].Trim().Equals("Serial", StringComparison.OrdinalIgnoreCase))
                return line[(separator + 1)..].Trim();
        }
        return string.Empty;
    }

    public string GetMotherboardSerial() => Read("sys/class/dmi/id/board_serial");

    public string GetSystemDiskSignature()
    {
        var device = RootDevice();
        if (device is null) return string.Empty;
        // A partition name is mapped to its whole disk before the serial files are looked up.
        var disk = ParentDisk(device);
        // The first non-empty source in this order wins. Reordering changes the fingerprint on
        // machines that expose several of them.
        foreach (var name in new[] { "device/serial", "device/vpd_pg80", "serial", "device/wwid", "wwid" })
        {
            var value = Read(Path.Combine("sys/block", disk, name));
            // Control characters are removed before trimming, including any that sit inside the
            // value.
            if (value.Length > 0) return new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        }
        return string.Empty;
    }

    private string? RootDevice()
    {
        foreach (var line in ReadLines("proc/self/mounts"))
        {
            var fields = line.Split(' ');
            // Mount lines are space-separated: device first, then mount point. The first /dev/
            // device mounted at "/" is used.
            if (fields.Length > 1 && fields[1] == "/" && fields[0].StartsWith("/dev/", StringComparison.Ordinal))
            {
                var device = fields[0][5..];
                try
                {
                    // Follows symlinks such as mapper or by-uuid names to the real node name. On
                    // IOException the unresolved name is kept.
                    var resolved = new FileInfo(fields[0]).ResolveLinkTarget(returnFinalTarget: true);
                    if (resolved is not null) device = Path.GetFileName(resolved.FullName);
                }
                catch (IOException) { }
                return Path.GetFileName(device);
            }
        }
        return null;
    }

    private string ParentDisk(string partition)
    {
        // /sys/class/block/<partition> links into .../<disk>/<partition> for partitions.
        try
        {
            // A "partition" file marks a partition, whose parent directory is the disk, so sda1
            // becomes sda. Whole disks and failures return the name unchanged.
            var link = new DirectoryInfo(Path.Combine(root, "sys/class/block", partition)).ResolveLinkTarget(returnFinalTarget: true);
            if (link is not null && File.Exists(Path.Combine(link.FullName, "partition")))
                return Path.GetFileName(Path.GetDirectoryName(link.FullName)!);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return partition;
    }

    private string Read(string relative)
    {
        try
        {
            var path = Path.Combine(root, relative);
            // Trims the NUL and whitespace padding around sysfs values. A missing or unreadable
            // file reads as empty.
            return File.Exists(path) ? File.ReadAllText(path).Trim('\0', ' ', '\n', '\r', '\t') : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private IEnumerable<string> ReadLines(string relative)
    {
        try
        {
            var path = Path.Combine(root, relative);
            // A missing or unreadable file yields no lines instead of throwing.
            return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}

/// <summary>Windows fingerprint sources via WMI: processor id, base-board serial, serial of the system disk.</summary>
[SupportedOSPlatform("windows")]
public sealed class WmiHardwareInfoProvider : IHardwareInfoProvider, ISystemDiskSerialProvider
{
    private readonly ILogger<WmiHardwareInfoProvider> logger;

    public WmiHardwareInfoProvider(ILogger<WmiHardwareInfoProvider> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns the first non-empty ProcessorId across all processor instances.
    /// </summary>
    public string GetCpuId() => First("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

    public string GetMotherboardSerial() => First("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

    public string GetSystemDiskSignature() => GetMappedSystemDiskSerial();

    /// <summary>
    /// Walks from the system drive to its partitions and then to the physical disks, returning the
    /// first non-empty disk serial.
    /// </summary>
    public string GetMappedSystemDiskSerial()
    {
        try
        {
            // For example, "C:\Windows\system32" gives "C:\", trimmed to "C:" for the DeviceID
            // query. A null root falls back to C:.
            var drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
            using var partitions = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject partition in partitions.Get())
            {
                // Each WMI object is disposed even when the method returns from inside the loop.
                using (partition)
                {
                    using var disks = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                    foreach (ManagementObject disk in disks.Get())
                    {
                        using (disk)
                        {
                            var serial = (disk["SerialNumber"] as string)?.Trim();
                            if (!string.IsNullOrEmpty(serial)) return serial;
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            logger.LogDebug(exception, "System disk serial unavailable.");
        }
        return string.Empty;
    }

    /// <summary>
    /// Collects the serials of every physical drive, skipping empty ones. A WMI failure returns
    /// whatever was gathered before it.
    /// </summary>
    public IEnumerable<string> GetPhysicalDiskSerials()
    {
        var serials = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            foreach (ManagementObject disk in searcher.Get())
            {
                using (disk)
                {
                    var serial = (disk["SerialNumber"] as string)?.Trim();
                    if (!string.IsNullOrEmpty(serial)) serials.Add(serial);
                }
            }
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            logger.LogDebug(exception, "Physical disk serials unavailable.");
        }
        return serials;
    }

    /// <summary>
    /// Returns empty on no match or on a WMI failure. Failures are logged only at Debug level.
    /// </summary>
    private string First(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject item in searcher.Get())
            {
                using (item)
                {
                    var value = (item[property] as string)?.Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            logger.LogDebug(exception, "WMI query {Query} failed.", query);
        }
        return string.Empty;
    }
}
