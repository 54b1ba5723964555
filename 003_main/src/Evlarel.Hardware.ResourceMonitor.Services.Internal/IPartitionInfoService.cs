using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.ResourceMonitor.Services.Internal
{
    /// <summary>
    /// Numbering starts at 1, so a default value of zero names no partition. LastPartition is an
    /// end marker, not a partition: loop from UserPartition while below LastPartition, and add new
    /// partitions before it so the marker stays last.
    /// </summary>
    public enum Partition : uint
    {
        /// <summary>
        /// Returns Information about the user partition. Under linux this is the "/" folder.
        /// </summary>
        UserPartition = 1,

        /// <summary>
        /// Returns Information about the ram disk who stores the root file system of the device.
        /// </summary>
        RamDisk1,

        /// <summary>
        /// Terminator entry 
        /// </summary>
        LastPartition
    }

    /// <summary>
    /// Both sizes are in bytes and used space is not stored; it is TotalSize minus FreeSize, so
    /// 8,000,000 total with 3,000,000 free gives 5,000,000 used. If FreeSize exceeded TotalSize,
    /// that ulong subtraction would wrap in an unchecked context.
    /// </summary>
    public struct PartitionData
    {
        /// <summary>
        /// Total size of the partition in bytes
        /// </summary>
        public ulong TotalSize;

        /// <summary>
        /// Free size of the partition in bytes
        /// </summary>
        public ulong FreeSize;
    }

    /// <summary>
    /// This service allows to get partitionsize of partitions
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IPartitionInfoService
    {

        /// <summary>
        /// Returns bool if certain partition is mounted or available in system or not
        /// </summary>
        /// <param name="partition">The partition type</param>
        [RscMethod(1)]
        bool HasPartition(Partition partition);

        /// <summary>
        /// Get size of certain partition
        /// </summary>
        /// <param name="partition">The partition type</param>
        /// <returns>Size of the partition in bytes. In case of an error 0 is returned.</returns>
        [RscMethod(2)]
        ulong GetPartitionSize(Partition partition);

        /// <summary>
        /// Get free size of certain partition
        /// </summary>
        /// <param name="partition">The partition type</param>
        /// <returns>Free space of the partition in bytes. In case of an error 0 is returned.</returns>
        [RscMethod(3)]
        ulong GetFreePartitionSize(Partition partition);

        /// <summary>
        /// Get used size of certain partition
        /// </summary>
        /// <param name="partition">The partition type</param>
        /// <returns>Size of the used space of the partition in bytes. In case of an error 0 is returned.</returns>
        [RscMethod(4)]
        ulong GetUsedPartitionSize(Partition partition);

        /// <summary>
        /// Get percentage values of used size of certain partition
        /// </summary>
        /// <param name="partition">The partition type</param>
        /// <returns>Used space of the partition in percentage value. In case of an error 0 is returned.</returns>
        [RscMethod(5)]
        byte GetUsedPartitionSizePercent(Partition partition);

        /// <summary>
        /// Get complete information for a partition like TotalSize, FreeSize (usedSize can be calculate out of it)
        /// </summary>
        /// <param name="partition">The partition type</param>
        /// <returns>A struct with initialized values.</returns>
        [RscMethod(6)]
        PartitionData GetPartitionData(Partition partition);
    }
}
