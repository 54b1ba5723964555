/*
 * Enums that select sensors and describe power events, power supply inputs and their on or off
 * status for the sensor services.
 */
namespace Evlarel.Hardware.Sensors.Services.Internal
{
    public enum Sensor : uint
    {
        Board = 1,

        Cpu,

        /// <summary>
        /// End marker placed after Cpu; it is not a real sensor.
        /// </summary>
        LastSensor
    }

    public enum PowerState : uint
    {
        NoPowerEvent = 0,
        PowerDown = 1
    }

    public enum PowerSupplySource : uint
    {
        None = 0,
        X1 = 1,
        X2 = 2
    }

    public enum PowerSupplyStatus : uint
    {
        /// <summary>
        /// Power supply deactivated or not available
        /// </summary>
        Off = 0,
        On  = 1
    }
}
