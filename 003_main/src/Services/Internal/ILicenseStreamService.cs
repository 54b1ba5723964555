using System.IO;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for generation and validation of license updates via streams
    /// </summary>
    /// <remarks>
    /// license update process:
    /// 	1. Get license context in form of the <see cref="CreateContextInfo"/> method call
    /// 	2. Generate and sign license updates based on this license context
    /// 	3. Execute license updates in form of the <see cref="ExecuteLicenseUpdate"/> method call
    /// </remarks>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseStreamService
    {
        /// <summary>
        /// This method creates a 'context info' for the requested LIL container.
        /// This file is needed for the update creation process.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="firmCodes">array of reduced firm codes</param>
        /// <param name="contextInfo">stream</param>
        /// <returns>LicenseServiceResult</returns>
        /// <remarks>
        /// We might will allow multiple LIL container at the same time because if they are more than we will have two layers of LIL management, one up and one down
        /// </remarks>
        [RscMethod(1)]
        LicenseServiceResult CreateContextInfo([MaxStringSize(512)] string containerId, uint[] firmCodes,
                                               out Stream contextInfo);

        /// <summary>
        /// This method trigger the license update.
        /// </summary>
        /// <param name="update">stream</param>
        /// <param name="results">list of update result</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(2)]
        LicenseServiceResult ExecuteLicenseUpdate(Stream update, out LicenseUpdateResult[] results);
    }
}
