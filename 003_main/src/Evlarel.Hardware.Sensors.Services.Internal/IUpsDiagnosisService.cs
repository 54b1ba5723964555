using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Hardware.Commons.Modules;

namespace Evlarel.Hardware.Sensors.Services.Internal
{
    /// <summary>
    /// All values arrive as int, and the ranges given in the field comments start at zero; a
    /// negative reading lies outside those ranges.
    /// </summary>
    [WbmAttribute]
    public struct UpsDiagnostics
    {
        /// <summary>
        /// CAP_VOLT_1            R   0x02    dec   Capacitor Voltage ([0...13107.0] mV)
        /// </summary>
        public int BufferVoltage;

        /// <summary>
        /// CAP_MON_MAX                R
        /// 
        /// 0x46          Decimal   The maximum individual cell balance percentage of the cells that are used by a CAP_MON algorithm and
        /// account for degraded cell balancing capability. A maximum of 40 cells can be used in this measurement. ([0...100] %))
        /// </summary>
        public int ChargeLevel;

        /// <summary>
        /// STATE_OF_HEALTH            R   0xEE                    State of Health calculated by device
        /// </summary>
        public int HealthLevel;

        /// <summary>
        /// FULL_CAPACITY            R   0x0E    mAh    Defines the Compensated Capacity of the Module ([0...32767.0] mAh)
        /// </summary>
        public int Capacitance;

        /// <summary>
        /// CHARGING_VOLTAGE           R   0x14    mV    Defines the Charging Voltage ([0...32767.0] mV)
        /// </summary>
        public int ChargingVoltage;

        /// <summary>
        /// SAFETY_ALERT           W   0x50    Flags           Already triggered Safety Alert A outputs
        /// </summary>
        public UpsHealthFlags HealthFlags;
    }

    /// <summary>
    /// One bit per condition, with all sixteen bits of the ushort taken, so a further flag needs a
    /// wider type. Several bits can be set together: Ocd with Ot is 0x0404, so test a single
    /// condition with a bitwise AND rather than equality.
    /// </summary>
    [Flags]
    public enum UpsHealthFlags : ushort
    {
        /// <summary>
        /// No bit set, so a default HealthFlags value reports no condition.
        /// </summary>
        None = 0x0000,

        /// <summary>
        /// Short-Circuit in Discharge
        /// </summary>
        Scd = 0x0001,

        /// <summary>
        /// Short-Circuit in Charge
        /// </summary>
        Scc = 0x0002,

        /// <summary>
        /// Overcurrent in Discharge
        /// </summary>
        Ocd = 0x0004,

        /// <summary>
        /// Overcurrent in Charge
        /// </summary>
        Occ = 0x0008,

        /// <summary>
        /// Watchdog Fault
        /// </summary>
        Wdf = 0x0010,

        /// <summary>
        /// AFE Communication Error
        /// </summary>
        Afec = 0x0020,

        /// <summary>
        /// Reserved Fault
        /// </summary>
        Rsvd1 = 0x0040,

        /// <summary>
        /// Device Fault
        /// </summary>
        Dff = 0x0080,

        /// <summary>
        /// Cell Overvoltage
        /// </summary>
        Ov = 0x0100,

        /// <summary>
        /// Capacity Inaccurate
        /// </summary>
        Cim = 0x0200,

        /// <summary>
        /// Temperature Out of Range
        /// </summary>
        Ot = 0x0400,

        /// <summary>
        /// Reserved Fault
        /// </summary>
        Rsvd2 = 0x0800,

        /// <summary>
        /// Normal AFE Self-Test Result
        /// </summary>
        Hlow = 0x1000,

        /// <summary>
        /// Device Warning
        /// </summary>
        Hwarn = 0x2000,

        /// <summary>
        /// Device Failure
        /// </summary>
        Hfail = 0x4000,

        /// <summary>
        /// Capacitor Level Inaccurate
        /// </summary>
        Clbad = 0x8000
    }

    /// <summary>
    /// This interface provides access to the sensor manager
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    [WbmAttribute]
    public interface IUpsDiagnosisService
    {
        /// <summary>
        /// Check the returned AccessErrorCode before relying on the values written to diagnostics.
        /// </summary>
        [RscMethod(1)]
        AccessErrorCode GetDiagnostics(out UpsDiagnostics diagnostics);
    }
}
