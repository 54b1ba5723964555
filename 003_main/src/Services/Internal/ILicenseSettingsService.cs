using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for handling license settings
    /// </summary>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseSettingsService
    {
        /// <summary>
        /// This method returns if a container is present and its settings.
        /// </summary>
        /// <param name="containerSettings">list of container settings</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(1)]
        LicenseServiceError GetContainerSettings(out ContainerSetting[] containerSettings);
    }
}
