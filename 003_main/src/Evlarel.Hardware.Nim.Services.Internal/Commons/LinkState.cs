/*
 * Link up or down state; Invalid is 255, so a zeroed value reads as Down.
 */
namespace Evlarel.Hardware.Nim.Services.Internal
{
    public enum LinkState : byte
    {
        Invalid = 255,
        Down = 0,
        Up = 1,
    }
}
