/*
 * Byte codes for network link speeds, numbered upward by rate from 1, with 0 reserved for Invalid.
 */
namespace Evlarel.Hardware.Nim.Services.Internal
{
    public enum LinkSpeed : byte
    {
        Invalid = 0,
        _10MBit = 1,
        _100MBit = 2,
        _1GBit = 3,
        _2_5GBit = 4,
        _5GBit = 5,
        _10GBit = 6,
        _25GBit = 7,
        _40GBit = 8,
        _50GBit = 9,
        _100GBit = 10,
        _200GBit = 11,
        _400GBit = 12,
    }
}
