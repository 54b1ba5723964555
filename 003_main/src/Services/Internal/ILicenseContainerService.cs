using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for creating and using container types and LIL containers.
    /// </summary>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseContainerService
    {
        /// <summary>
        /// Returns an unsorted list of all available container types.
        /// </summary>
        /// <param name="containerTypes">list of container type</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(1)]
        LicenseServiceError GetContainerTypes(out ContainerType[] containerTypes);

        /// <summary>
        /// Returns the container type of the given name.
        /// </summary>
        /// <param name="containerTypeName">container type name</param>
        /// <param name="containerType">container type</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(2)]
        LicenseServiceError GetContainerType([MaxStringSize(512)]string containerTypeName, out ContainerType containerType);

        /// <summary>
        /// Creates one or many containers of the given container type for the given firm code.
        /// Based on saved action entitlement ids and locations of the given type, containers will be created.
        /// If a location of this type doesnt have action entitlement ids, this location will be skipped.
        /// </summary>
        /// <param name="containerType">container type</param>
        /// <param name="firmCode">firm code</param>
        /// <param name="results">list of update result</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(3)]
        LicenseServiceResult CreateContainer([MaxStringSize(512)] string containerType, uint firmCode, out LicenseUpdateResult[] results);

        /// <summary>
        /// This method resets the stored entitlements of a given container type.
        /// This recreates all container of the given type and deletes all contained entitlements.
        /// </summary>
        /// <param name="containerType">container type</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(4)]
        LicenseServiceResult ResetStorage([MaxStringSize(512)] string containerType);

        /// <summary>
        /// Returns a list of all supported cm act ids by the container instances of the given container type.
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="containerType">container type</param>
        /// <param name="cmActIds">ids</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(5)]
        LicenseServiceError GetCmActIdsByContainerType(uint firmCode, [MaxStringSize(512)] string containerType,
                                                       [MaxStringSize(512)] out string[] cmActIds);

        /// <summary>
        /// Returns container type that handles the given cm act id.
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="cmActId">id</param>
        /// <param name="containerType">name</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(6)]
        LicenseServiceError GetContainerTypeByCmActId(uint firmCode, [MaxStringSize(512)] string cmActId,
                                                      [MaxStringSize(512)] out string containerType);

        /// <summary>
        /// This method removes a container and all stored license information.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(7)]
        LicenseServiceResult RemoveContainer([MaxStringSize(512)] string containerId);

        /// <summary>
        /// Creates one or many containers of the given container type for the given firm code.
        /// The containers are based on saved action entitlement ids and locations of the given type.
        /// If a location of this type doesnt have stored cm act ids or the cm act id does not
        /// match the given one, this location will be skipped.
        /// </summary>
        /// <param name="containerType">container type</param>
        /// <param name="firmCode">firm code</param>
        /// <param name="cmActId">id</param>
        /// <param name="results">list of update result</param>
        /// <returns>LicenseServiceResult</returns>
        [RscMethod(8)]
        LicenseServiceResult CreateContainerByCmActId([MaxStringSize(512)] string containerType, uint firmCode,
                                                      [MaxStringSize(512)] string cmActId,
                                                      out LicenseUpdateResult[] results);
    }
}
