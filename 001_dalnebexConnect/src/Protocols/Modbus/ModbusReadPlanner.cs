/*
 * Merges Modbus read items into blocks so nearby addresses share one request. BuildBlocks splits
 * items by register kind, sorts by offset, and extends the open block while the next item starts
 * within the gap tolerance of its end and the merged length fits the kind's per-request limit;
 * otherwise it closes that block and opens another.
 */
namespace dalnebex.Connect.Protocols.Modbus;

public sealed class ModbusReadItem
{
    public string Name { get; init; } = string.Empty;
    public ModbusAddress Address { get; init; }
    /// <summary>
    /// Number of consecutive registers or bits the item occupies; BuildBlocks counts values below 1
    /// as 1.
    /// </summary>
    public int Span { get; init; } = 1;
    public string DataType { get; init; } = string.Empty;
}

public sealed class ModbusReadBlock
{
    public ModbusRegisterKind Kind { get; init; }
    public int StartOffset { get; set; }
    public int Count { get; set; }
    public List<ModbusReadItem> Items { get; } = new();
}

public static class ModbusReadPlanner
{
    /// <summary>
    /// 125 16-bit registers or 2000 bits per read, the Modbus read-function limits.
    /// </summary>
    public const int MaxRegistersPerRequest = 125;
    public const int MaxCoilsPerRequest = 2000;
    public const int DefaultGapTolerance = 8;

    public static List<ModbusReadBlock> BuildBlocks(IReadOnlyList<ModbusReadItem> items, int gapTolerance = DefaultGapTolerance)
    {
        var blocks = new List<ModbusReadBlock>();
        if (items.Count == 0)
            return blocks;

        // Blocks never mix kinds.
        foreach (var group in items.GroupBy(i => i.Address.Kind))
        {
            var kind = group.Key;
            var maxRequest = kind is ModbusRegisterKind.Coil or ModbusRegisterKind.DiscreteInput
                ? MaxCoilsPerRequest
                : MaxRegistersPerRequest;
            var ordered = group.OrderBy(i => i.Address.Offset).ToList();
            ModbusReadBlock? current = null;
            foreach (var item in ordered)
            {
                var span = Math.Max(1, item.Span);
                var itemEnd = item.Address.Offset + span;
                if (current is not null)
                {
                    var currentEnd = current.StartOffset + current.Count;
                    // A negative gap means overlap, which passes any non-negative tolerance.
                    var gap = item.Address.Offset - currentEnd;
                    // Max keeps the length when the item lies inside the block. Example: block at
                    // 0 count 10, item at 14 span 2: gap 4, merged count 16, so it joins under
                    // tolerance 8.
                    var mergedCount = Math.Max(current.Count, itemEnd - current.StartOffset);
                    if (gap <= gapTolerance && mergedCount <= maxRequest)
                    {
                        current.Count = mergedCount;
                        current.Items.Add(item);
                        continue;
                    }

                    blocks.Add(current);
                }

                current = new ModbusReadBlock
                {
                    Kind = kind,
                    StartOffset = item.Address.Offset,
                    Count = span,
                };
                current.Items.Add(item);
            }

            // Flushes the last open block of this kind.
            if (current is not null)
                blocks.Add(current);
        }

        return blocks;
    }
}
