using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.Sensors.Services.Internal
{
    /// <summary>
    /// This interface provides access to the sensor manager
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IHumidityService
    {
        /// <summary>
        /// Determines whether a humidity sensor is present
        /// </summary>
        /// <returns> false if the sensor is not available</returns>
        [RscMethod(1)]
        bool HasSensor(Sensor sensor);

        /// <summary>
        /// Returns the relative humidity from a requested humidity sensor 
        /// </summary>
        ///<returns> the relative humidity in % </returns>
        [RscMethod(2)]
        uint GetHumidity(Sensor sensor);
    }
}
