using System;
using System.Buffers.Binary;

namespace dalnebex.Connect.Workers
{
    /// <summary>
    /// Bit-array packing for bool signals.
    ///
    /// The bit array is packed into a raw byte block sized
    /// ByteCount(bitCount) = (bitCount + 7) / 8 — bit i lives in
    /// block[i / 8], at position (1 << (i % 8)) (LSB0).
    /// </summary>
    internal static class BitPacker
    {
        /// <summary>The byte width of a bit range: 0 for an empty range, otherwise the ceiling of bitCount / 8.</summary>
        public static int ByteCount(int bitCount) =>
            bitCount <= 0 ? 0 : (bitCount + 7) / 8;

        /// <summary>Reads bit <paramref name="index"/> (LSB0) from a packed range.</summary>
        public static bool GetBit(ReadOnlySpan<byte> source, int index)
        {
            // The uint casts turn a negative index into a huge value, so one compare rejects both
            // negatives and indexes past the end.
            if ((uint)index >= (uint)(source.Length * 8))
                throw new ArgumentOutOfRangeException(nameof(index));
            // index >> 3 picks the byte and index & 7 the bit: index 10 reads byte 1 with mask
            // 0x04.
            return (source[index >> 3] & (1 << (index & 7))) != 0;
        }

        /// <summary>Sets or clears bit <paramref name="index"/> (LSB0) of a packed range in place.</summary>
        public static void SetBit(Span<byte> destination, int index, bool value)
        {
            if ((uint)index >= (uint)(destination.Length * 8))
                throw new ArgumentOutOfRangeException(nameof(index));
            var mask = (byte)(1 << (index & 7));
            if (value)
                destination[index >> 3] |= mask;
            else
                destination[index >> 3] &= (byte)~mask;
        }

        /// <summary>
        /// Packs bits LSB0 into the first ByteCount(bits.Length) bytes of
        /// the destination; a missing final byte throws, bytes beyond the
        /// packed range are left as given.
        /// </summary>
        public static void Pack(ReadOnlySpan<bool> bits, Span<byte> destination)
        {
            // An empty bit span gives 0 bytes, so even an empty destination is accepted and
            // nothing is written.
            var byteCount = ByteCount(bits.Length);
            if (destination.Length < byteCount)
                throw new ArgumentException(
                    $"Destination too small: {destination.Length} byte(s) for {byteCount} packed byte(s) ({bits.Length} bit(s)).",
                    nameof(destination));
            // The loop only ORs set bits in, so stale ones must be cleared first. Unused high bits
            // of the last byte also end up 0: 10 bits fill 2 bytes, and bits 10..15 are cleared.
            destination[..byteCount].Clear();
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) destination[i >> 3] |= (byte)(1 << (i & 7));
        }

        /// <summary>
        /// Splits a packed source into <paramref name="bits"/> LSB0 — the
        /// inverse of Pack. Extra trailing bytes beyond the bit range are
        /// ignored.
        /// </summary>
        public static void Unpack(ReadOnlySpan<byte> source, Span<bool> bits)
        {
            // The check counts bits, not bytes, so a partly used final byte suffices: 10 bits need
            // 2 bytes.
            if (source.Length * 8 < bits.Length)
                throw new ArgumentException(
                    $"Source too small: {source.Length * 8} bit(s) for {bits.Length} bit(s).",
                    nameof(source));
            for (int i = 0; i < bits.Length; i++)
                bits[i] = (source[i >> 3] & (1 << (i & 7))) != 0;
        }

        /// <summary>Reads bit <paramref name="index"/> (LSB0, 0..63) of a 64-bit mask.</summary>
        public static bool GetBit(ulong mask, int index)
        {
            // Besides negatives, this rejects 64 and up, which C# would otherwise mask to a shift
            // of 0 and so address bit 0.
            if ((uint)index > 63)
                throw new ArgumentOutOfRangeException(nameof(index));
            return (mask & (1UL << index)) != 0UL;
        }

        /// <summary>Sets or clears bit <paramref name="index"/> (LSB0, 0..63) of a 64-bit mask, returning the new mask.</summary>
        public static ulong SetBit(ulong mask, int index, bool value)
        {
            if ((uint)index > 63)
                throw new ArgumentOutOfRangeException(nameof(index));
            return value ? (mask | (1UL << index)) : (mask & ~(1UL << index));
        }

        /// <summary>A flag array of at most 64 entries as a packed 64-bit mask (LSB0).</summary>
        public static ulong ToUInt64(ReadOnlySpan<bool> bits)
        {
            // A 65th entry would shift by 64, which C# masks to 0, and so fold onto bit 0.
            if (bits.Length > 64)
                throw new ArgumentException("A 64-bit mask holds at most 64 bits.", nameof(bits));
            ulong mask = 0;
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) mask |= 1UL << i;
            return mask;
        }

        /// <summary>Unpacks the bottom <paramref name="bits"/>.Length bits of a 64-bit mask.</summary>
        public static void FromUInt64(ulong mask, Span<bool> bits)
        {
            if (bits.Length > 64)
                throw new ArgumentException("A 64-bit mask holds at most 64 bits.", nameof(bits));
            for (int i = 0; i < bits.Length; i++)
                bits[i] = (mask & (1UL << i)) != 0UL;
        }

        // Primitive wire readers/writers.

        /// <summary>Reads a ulong with the requested endianness.</summary>
        public static ulong ReadUInt64(ReadOnlySpan<byte> source, bool bigEndian) =>
            bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(source) : BinaryPrimitives.ReadUInt64LittleEndian(source);

        /// <summary>Writes a ulong with the requested endianness into 8 bytes.</summary>
        public static void WriteUInt64(Span<byte> destination, ulong value, bool bigEndian)
        {
            // Only the first 8 bytes are written; a shorter destination makes BinaryPrimitives
            // throw.
            if (bigEndian) BinaryPrimitives.WriteUInt64BigEndian(destination, value);
            else BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
        }

        /// <summary>Reads a uint with the requested endianness.</summary>
        public static uint ReadUInt32(ReadOnlySpan<byte> source, bool bigEndian) =>
            bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(source) : BinaryPrimitives.ReadUInt32LittleEndian(source);

        /// <summary>Writes a uint with the requested endianness into 4 bytes.</summary>
        public static void WriteUInt32(Span<byte> destination, uint value, bool bigEndian)
        {
            // Only the first 4 bytes are written; a shorter destination makes BinaryPrimitives
            // throw.
            if (bigEndian) BinaryPrimitives.WriteUInt32BigEndian(destination, value);
            else BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
        }

        /// <summary>Reads a double with the requested endianness.</summary>
        public static double ReadDouble(ReadOnlySpan<byte> source, bool bigEndian) =>
            bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(source) : BinaryPrimitives.ReadDoubleLittleEndian(source);

        /// <summary>Writes a double with the requested endianness into 8 bytes.</summary>
        public static void WriteDouble(Span<byte> destination, double value, bool bigEndian)
        {
            if (bigEndian) BinaryPrimitives.WriteDoubleBigEndian(destination, value);
            else BinaryPrimitives.WriteDoubleLittleEndian(destination, value);
        }
    }
}
