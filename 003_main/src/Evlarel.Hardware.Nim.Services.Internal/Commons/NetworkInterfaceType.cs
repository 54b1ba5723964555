/*
 * Unsigned 32-bit codes for network interface controller kinds, numbered from 1, where zero means
 * None.
 */
namespace Evlarel.Hardware.Nim.Services.Internal
{
    public enum NetworkInterfaceType : uint
    {
        None     = 0x00000000,
        Stmmac   = 0x00000001,
        I210     = 0x00000002,
        I225     = 0x00000003,
        RTL8211E = 0x00000004,
        Dwmac    = 0x00000005,
    }
}
