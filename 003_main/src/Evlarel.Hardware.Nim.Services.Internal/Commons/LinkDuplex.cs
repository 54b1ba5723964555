/*
 * Byte-sized link duplex mode; a zeroed value reads as Invalid.
 */
using System;

namespace Evlarel.Hardware.Nim.Services.Internal
{
    public enum LinkDuplex : byte
    {
        Invalid = 0,
        Half    = 1,
        Full    = 2,
    }
}
