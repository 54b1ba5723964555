/*
 * Byte codes for PTP port states, running from Initializing at 1 to Grand_Master at 10, with 0
 * meaning None.
 */
namespace Evlarel.Hardware.Nim.Services.Internal
{
    public enum PtpPortState : byte
    {
        None = 0x00,
        Initializing = 0x01,
        Faulty = 0x02,
        Disabled = 0x03,
        Listening = 0x04,
        Pre_Master = 0x05,
        Master = 0x06,
        Passive = 0x07,
        Uncalibrated = 0x08,
        Slave = 0x09,
        Grand_Master = 0x0A,
    }
}
