using System;
using System.Collections.Generic;
using System.Globalization;
using libplctag;

namespace dalnebex.Connect.Protocols.EthernetIp
{
    /// <summary>
    /// Maps EtherNet/IP tag type names to libplctag accessors and the connector's wire type.
    ///
    /// Each PLC type MUST use its EXACT accessor — a read whose width doesn't match the tag's type
    /// mis-decodes it (e.g. DINT read → GetInt16 keeps only the first TWO bytes). The element width is declared per type
    /// by <see cref="GetElementSize"/>.
    /// Wire types are bool / double / int.
    /// </summary>
    public static class EipTypeMap
    {
        /// <summary>
        /// Lookups ignore case, so "dint" finds the DINT entry.
        /// </summary>
        private static readonly Dictionary<string, TypeInfo> Types = new(StringComparer.OrdinalIgnoreCase)
        {
            [EipProto.BOOL] =  new TypeInfo(EipProto.BOOL,  1, EipProto.W_BOOL),  // 1 byte → GetUInt8
            [EipProto.SINT] =  new TypeInfo(EipProto.SINT,  1, EipProto.W_INT),   // 1 byte → GetInt8
            [EipProto.INT] =   new TypeInfo(EipProto.INT,   2, EipProto.W_INT),   // 2 bytes → GetInt16
            [EipProto.DINT] =  new TypeInfo(EipProto.DINT,  4, EipProto.W_INT),   // 4 bytes → GetInt32
            [EipProto.REAL] =  new TypeInfo(EipProto.REAL,  4, EipProto.W_DOUBLE) // 4 bytes → GetFloat32
        };

        /// <summary>
        /// One declared PLC type: its PLC type name, its element width in BYTES, and the connector wire type.
        /// </summary>
        public readonly record struct TypeInfo(string PlcType, int ElementSize, string WireKind);

        /// <summary>
        /// This is a live read-only view of the table's keys.
        /// </summary>
        public static IReadOnlyCollection<string> KnownTypeNames => Types.Keys;

        public static bool TryGetInfo(string? plcType, out TypeInfo info)
        {
            // Input is trimmed, so " DINT " matches. Null or unknown input leaves a default info
            // whose ElementSize is 0.
            if (plcType != null && Types.TryGetValue(plcType.Trim(), out info)) return true;
            info = default;
            return false;
        }

        /// <summary>Byte width of a scalar type, or 0 when unknown.</summary>
        public static int GetElementSize(string? plcType) =>
            TryGetInfo(plcType, out var info) ? info.ElementSize : 0;

        /// <summary>Reads a scalar from a libplctag tag and returns a connector-wire value (bool / float / int).</summary>
        public static object Decode(Tag tag, string plcType) => plcType.Trim().ToUpperInvariant() switch
        {
            EipProto.BOOL => tag.GetUInt8(0) != 0,
            EipProto.SINT => (int)tag.GetInt8(0),
            EipProto.INT => (int)tag.GetInt16(0),
            EipProto.DINT => tag.GetInt32(0),
            EipProto.REAL => tag.GetFloat32(0),
            _ => throw new ArgumentOutOfRangeException(nameof(plcType), plcType, "Unsupported EtherNet/IP type.")
        };

        /// <summary>Writes a connector-wire value into a libplctag tag as the given scalar type.</summary>
        public static void Encode(Tag tag, string plcType, object value)
        {
            switch (plcType.Trim().ToUpperInvariant())
            {
                // True is written as 0xFF. Decode treats any nonzero byte as true, so a controller
                // storing 0x01 still reads true.
                case EipProto.BOOL: tag.SetUInt8(0, Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? (byte)0xFF : (byte)0x00); break;
                // Convert.ToSByte throws OverflowException outside -128..127 instead of wrapping.
                // Example: 200 throws.
                case EipProto.SINT: tag.SetInt8(0, Convert.ToSByte(value, CultureInfo.InvariantCulture)); break;
                // Fractional inputs round to even: 2.5 → 2 and 3.5 → 4. Values outside the INT
                // range throw.
                case EipProto.INT: tag.SetInt16(0, Convert.ToInt16(value, CultureInfo.InvariantCulture)); break;
                case EipProto.DINT: tag.SetInt32(0, Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                // REAL holds a 4-byte float, so a double keeps only about 7 significant digits.
                case EipProto.REAL: tag.SetFloat32(0, Convert.ToSingle(value, CultureInfo.InvariantCulture)); break;
                default: throw new ArgumentOutOfRangeException(nameof(plcType), plcType, "Unsupported EtherNet/IP type.");
            }
        }

        // ==================== CIP symbol type (browse) ====================

        // CIP atomic symbol-type codes as reported by a tag browse.
        private const ushort CipBool = 0xC1; // BOOL
        private const ushort CipSint = 0xC2; // SINT
        private const ushort CipInt = 0xC3; // INT
        private const ushort CipDint = 0xC4; // DINT
        private const ushort CipReal = 0xCA; // REAL

        /// <summary>
        /// Maps a CIP symbol type word to a connector-supported PLC type name.
        /// Only scalar atomic types are supported; everything else returns false with an empty type name.
        /// </summary>
        public static bool TryMapCipType(ushort cipSymbolType, out string plcType)
        {
            // Only these five exact codes map. Any other word, including one with extra bits set,
            // returns false.
            switch (cipSymbolType)
            {
                case CipBool: plcType = EipProto.BOOL; return true;
                case CipSint: plcType = EipProto.SINT; return true;
                case CipInt: plcType = EipProto.INT; return true;
                case CipDint: plcType = EipProto.DINT; return true;
                case CipReal: plcType = EipProto.REAL; return true;
                default: plcType = ""; return false;
            }
        }

        /// <summary>Wire-side default — what an unbound / declared signal reads as before a value arrives.</summary>
        public static object DefaultValue(string wireKind)
        {
            // Kinds are matched by substring in this order. Anything matching neither reads as int
            // 0.
            if (wireKind.Contains(EipProto.W_BOOL, StringComparison.OrdinalIgnoreCase)) return false;
            // This is a float zero, matching the float that Decode returns for REAL.
            if (wireKind.Contains(EipProto.W_DOUBLE, StringComparison.OrdinalIgnoreCase)) return 0f;
            return 0;
        }
    }
}
