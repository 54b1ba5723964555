using System;
using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.TwinCat;

/**
 * @class AdsBatchPlanner
 * @brief Pure planning math for the ADS batch-read / batch-write paths — no I/O, keeps the
 *        ADS frame layout in one place.
 */
public static class AdsBatchPlanner
{
    /// <summary>12-byte SumRead request header per item: group, offset, length.</summary>
    public const int SumHeaderBytesPerItem = 12;
    /// <summary>4-byte UInt32 error code precedes each payload in a SumRead response.</summary>
    public const int SumErrorCodeBytesPerItem = 4;

    /// <summary>
    /// Split the ordered tag list into consecutive sub-command batches of at most
    /// maxSubCommands tags each; the last batch is partial, never empty batches.
    /// Declaration order is preserved inside and across batches.
    /// </summary>
    public static List<List<T>> BuildBatches<T>(IReadOnlyList<T> tags, int maxSubCommands)
    {
        List<List<T>> batches = new List<List<T>>();
        // Guard — an empty tag list yields no batches.
        if (tags.Count == 0)
        {
            return batches;
        }

        // A non-positive limit falls back to one tag per batch, because a zero step would never
        // advance start and the loop would not end.
        int size = maxSubCommands > 0 ? maxSubCommands : 1;
        for (int start = 0; start < tags.Count; start += size)
        {
            // Only the last batch can be short: 10 tags with size 4 give batches of 4, 4 and 2.
            int count = Math.Min(size, tags.Count - start);
            List<T> batch = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                batch.Add(tags[start + i]);
            }
            batches.Add(batch);
        }
        return batches;
    }

    /// <summary>SumRead request payload: 12 bytes per requested tag.</summary>
    public static int SumReadRequestSize(int itemCount)
    {
        // Headers only, no data: 3 tags need 36 bytes.
        return itemCount * SumHeaderBytesPerItem;
    }

    /// <summary>
    /// SumRead response payload: for each item a 4-byte error code followed by its
    /// byte length.
    /// </summary>
    public static int SumReadResponseSize(IReadOnlyList<int> byteLengths)
    {
        int headers = 0;
        for (int i = 0; i < byteLengths.Count; i++)
        {
            headers += byteLengths[i];
        }
        // Payload bytes plus 4 per item, e.g. lengths {2, 4} give 6 + 8 = 14 bytes.
        return headers + byteLengths.Count * SumErrorCodeBytesPerItem;
    }

    /// <summary>
    /// SumWrite request payload: for each item a 12-byte header followed by its byte
    /// length.
    /// </summary>
    public static int SumWriteRequestSize(IReadOnlyList<int> byteLengths)
    {
        int payload = 0;
        for (int i = 0; i < byteLengths.Count; i++)
        {
            payload += byteLengths[i];
        }
        // Payload bytes plus 12 per item, e.g. lengths {2, 4} give 6 + 24 = 30 bytes.
        return payload + byteLengths.Count * SumHeaderBytesPerItem;
    }

    /// <summary>SumWrite response payload: one 4-byte error code per written item.</summary>
    public static int SumWriteResponseSize(int itemCount)
    {
        return itemCount * SumErrorCodeBytesPerItem;
    }
}
