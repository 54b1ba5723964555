using System;
using System.Collections.Generic;
using System.Linq;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Protocols.Mitsubishi;

/// <summary>
/// One MELSEC signal to be read, with the address already resolved against its
/// data type.
/// </summary>
internal sealed class MitsubishiReadItem
{
    public required MitsubishiAddress Address { get; init; }

    /// <summary>Signal name; groups two addresses that belong to the same signal.</summary>
    public string Name { get; init; } = "";

    /// <summary>Effective wire type of the signal.</summary>
    public string WireType { get; init; } = "";
}

/// <summary>
/// One planned read: a contiguous range of one device. A batch carries one value
/// per device element in its range; a single-item block carries the items at one
/// address.
/// </summary>
internal sealed class MitsubishiReadBlock
{
    public required MitsubishiDevice Device { get; init; }

    public required int Start { get; init; }

    public int Count { get; set; }

    public bool IsBatch { get; init; }

    public List<MitsubishiReadItem> Items { get; } = new();

    /// <summary>
    /// End is inclusive; with Count 0 it is Start - 1.
    /// </summary>
    public int End => Start + Count - 1;
}

/// <summary>
/// Planner options.
///
/// The library caps one batch at 7168 bits / 960 words.
/// </summary>
internal sealed record MitsubishiReadPlanOptions(
    bool Optimize = true,
    int MaxGapSize = 5,
    int MinBatchSize = 3,
    int MaxBatchSizeBits = 960,
    int MaxBatchSizeWords = 120)
{
    /// <summary>Library maximum: 7168 bits / 960 words per batch.</summary>
    public const int LibraryMaxBits = 7168;

    public const int LibraryMaxWords = 960;

    /// <summary>Keeps the options usable if a caller supplies nonsense values.</summary>
    public MitsubishiReadPlanOptions Clamped() => this with
    {
        MaxGapSize = Math.Max(0, MaxGapSize),
        MinBatchSize = Math.Max(1, MinBatchSize),
        MaxBatchSizeBits = Math.Clamp(MaxBatchSizeBits, 1, LibraryMaxBits),
        MaxBatchSizeWords = Math.Clamp(MaxBatchSizeWords, 2, LibraryMaxWords),
    };
}

/// <summary>
/// Groups required MELSEC reads into batches: group by device, then greedily
/// merge runs where the gap between neighbours is at most
/// <see cref="MitsubishiReadPlanOptions.MaxGapSize"/>,
/// the combined size stays within the device's batch limit, and the larger range
/// still carries more than half useful items or the group is still below the
/// minimum-batch threshold.
/// </summary>
internal static class MitsubishiReadPlanner
{
    public static List<MitsubishiReadBlock> Plan(
        IReadOnlyList<MitsubishiReadItem> items,
        MitsubishiReadPlanOptions options)
    {
        // Clamping keeps MinBatchSize at least 1 and the batch limits within the library maximum.
        var opts = options.Clamped();
        var blocks = new List<MitsubishiReadBlock>();

        if (items.Count == 0)
        {
            return blocks;
        }

        // Group by device: different devices are separate controller memory.
        foreach (var device in items.GroupBy(i => i.Address.Device).OrderBy(g => g.Key))
        {
            // Sorting by number, then span, then name keeps the plan deterministic and puts items
            // at the same address next to each other. AddSingles relies on that adjacency to share
            // one read.
            var sorted = device.OrderBy(i => i.Address.Number).ThenBy(i => i.Address.Span)
                .ThenBy(i => i.Name, StringComparer.Ordinal).ToList();

            if (!opts.Optimize)
            {
                AddSingles(blocks, sorted);
                continue;
            }

            var isBit = MitsubishiAddressParser.InfoOf(device.Key).IsBit;
            var maxBatch = isBit ? opts.MaxBatchSizeBits : opts.MaxBatchSizeWords;

            var current = new List<MitsubishiReadItem>();
            var start = 0;
            var end = 0;

            foreach (var item in sorted)
            {
                var itemStart = item.Address.Number;
                var itemEnd = itemStart + item.Address.Span - 1;

                if (current.Count > 0)
                {
                    // Math.Max keeps the end in place when the item lies wholly inside the current
                    // range.
                    var newEnd = Math.Max(end, itemEnd);
                    var newSize = newEnd - start + 1;
                    // Overlapping or contained items give a negative distance, clamped to 0.
                    // Example: end 10 and item at 11 gives gap 0; item at 14 gives gap 3.
                    var gap = Math.Max(0, itemStart - end - 1);

                    if (ShouldExtend(current.Count, gap, newSize, opts.MaxGapSize, opts.MinBatchSize, maxBatch))
                    {
                        current.Add(item);
                        end = newEnd;
                        continue;
                    }

                    // The rejected item is not dropped: it falls through and starts the next
                    // range.
                    Finalize(blocks, device.Key, current, start, end, opts.MinBatchSize);
                    current = new List<MitsubishiReadItem>();
                }

                current.Add(item);
                start = itemStart;
                end = itemEnd;
            }

            // Flush the last range.
            if (current.Count > 0)
            {
                Finalize(blocks, device.Key, current, start, end, opts.MinBatchSize);
            }
        }

        return blocks;
    }

    /// <summary>
    /// The size limit is checked first, so even overlapping items never push a batch past maxBatch.
    /// Density counts items, not elements: 2 items plus this one over newSize 6 is 3/6 = 0.5, which
    /// is not above half. That range then extends only while currentCount is below minBatchSize.
    /// </summary>
    private static bool ShouldExtend(int currentCount, int gap, int newSize, int maxGapSize, int minBatchSize, int maxBatch)
    {
        if (newSize > maxBatch)
        {
            return false;
        }

        // Overlapping items (INT32/REAL spans) extend the range without a gap.
        if (gap <= 0)
        {
            return true;
        }

        if (gap > maxGapSize)
        {
            return false;
        }

        // Extend while the union stays mostly useful, or while the group is
        // still below the minimum batch size.
        return ((float)(currentCount + 1) / newSize) > 0.5f || currentCount < minBatchSize;
    }

    private static void Finalize(List<MitsubishiReadBlock> blocks,
        MitsubishiDevice device, List<MitsubishiReadItem> range, int start, int end, int minBatchSize)
    {
        // A range that grew but stayed below minBatchSize is read as singles, not as one batch.
        if (range.Count >= minBatchSize)
        {
            var block = new MitsubishiReadBlock
            {
                Device = device,
                Start = start,
                Count = end - start + 1,
                IsBatch = true,
            };
            block.Items.AddRange(range);
            blocks.Add(block);
        }
        else
        {
            AddSingles(blocks, range);
        }
    }

    private static void AddSingles(List<MitsubishiReadBlock> blocks, List<MitsubishiReadItem> items)
    {
        MitsubishiReadBlock? block = null;
        foreach (var item in items)
        {
            // Only the block just created is compared, so items share a read only when adjacent in
            // the given order.
            if (block is { } b && b.Start == item.Address.Number && b.Device == item.Address.Device)
            {
                // Several signals may share one address (DINT over REAL): they
                // reuse the same single read.
                b.Count = Math.Max(b.Count, item.Address.Span);
                b.Items.Add(item);
                continue;
            }

            block = new MitsubishiReadBlock
            {
                Device = item.Address.Device,
                Start = item.Address.Number,
                Count = item.Address.Span,
                IsBatch = false,
            };
            block.Items.Add(item);
            blocks.Add(block);
        }
    }
}
