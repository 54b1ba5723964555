using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.Sensors.Services.Internal
{
    /// <summary>
    /// This interface provides access to the sensor manager
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface ITemperatureService
    {
        /// <summary>
        /// Determines whether a temperature sensor is present
        /// </summary>
        /// <returns> false if the temperature sensor is not available</returns>
        [RscMethod(1)]
        bool HasSensor(Sensor sensor);

        /// <summary>
        /// Returns the temperature from a requested temperature sensor
        /// </summary>
        ///<returns> the temperature in grad Celsius </returns>
        [RscMethod(2)]
        double GetTemperature(Sensor sensor);
    }
}
