using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Lm.Services.Internal;

namespace Evlarel.System.Lm.Services.Internal
{
    /// <summary>
    /// This service provides methods for querying license entitlements.
    ///
    /// The FirmCode and Firm Text are arbitrary coded value defined by the container manufacturer.
    ///
    /// The ProductCode and ProductItemReference are arbitrary coded value in the domain of a Firmware Version and
    /// depend on the Firmware Architecture and possibly on the Firmware platform on which the Firmware instance is running.
    /// The Product Text provides a human readable description for the ProductCode/PIR combination.
    ///
    /// The FeatureMap is a bit enumeration of features!!!
    ///
    /// ActivationTime:
    /// -1       = infinite in the past
    /// 0        = still valid and will be evaluated with the next update info
    /// otherwise valid even if ContainerType is not active
    ///
    /// ExpirationTime:
    /// -1       = infinite in the future
    /// 0        = still valid and will be evaluated with the next update info
    /// otherwise valid even if ContainerType is not active
    /// </summary>
    [RscService("Evlarel")] [Wbm()]
    public interface ILicenseDataService
    {
        /// <summary>
        /// This method requests the container ids of all configured container types.
        /// </summary>
        /// <param name="containerIds">list of container ids</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(1)]
        LicenseServiceError GetContainerIdsAll([MaxStringSize(512)] out string[] containerIds);

        /// <summary>
        /// This method requests the container ids of all configured container types for the requested firm.
        /// The application is able to filter the container id list by the container type name.
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="containerIds">list of container ids</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(2)]
        LicenseServiceError GetContainerIdsByFirmCode(uint firmCode,
                                  [MaxStringSize(512)] out string[] containerIds);

        /// <summary>
        /// This method requests the container id to the given firm code and container type.
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="containerType">container type</param>
        /// <param name="containerId">container id</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(3)]
        LicenseServiceError GetContainerId(uint firmCode,
                                           [MaxStringSize(512)] string containerType,
                                           [MaxStringSize(512)] out string containerId);

        /// <summary>
        /// This method requests the container object of the given container id.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="container">container object</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(4)]
        LicenseServiceError GetContainer([MaxStringSize(512)] string containerId,
                                         out Container container);

        /// <summary>
        /// This method requests the firm items of the container.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="firmItems">list of firm item</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(5)]
        LicenseServiceError GetFirmItems([MaxStringSize(512)] string containerId,
                                         out FirmItem[] firmItems);

        /// <summary>
        /// This method requests the information about all product items of the given firm item.
        /// If the given firm code has no entry or is unknown, the method returns an error.
        /// If the given firm code is Test-FirmCode
        /// the FirmItem and every ProductItem must have the correct expiration and activation date.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="firmCode">firm code</param>
        /// <param name="productItems">list of product item</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(6)]
        LicenseServiceError GetProductItems([MaxStringSize(512)] string containerId, uint firmCode,
                                            out ProductItem[] productItems);

        /// <summary>
        /// This method requests the information about a particular product item.
        /// If the given firm code has no entry or is unknown, the method returns an error.
        /// If the given firm code is Test-FirmCode
        /// the FirmItem and every ProductItem must have the correct expiration and activation date.
        /// </summary>
        /// <param name="containerId">container id</param>
        /// <param name="firmCode">firm code</param>
        /// <param name="productCode">product code</param>
        /// <param name="productItemReference">product item reference</param>
        /// <param name="productItem">product item</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(7)]
        LicenseServiceError GetProductItem([MaxStringSize(512)] string containerId, uint firmCode,
                                           uint productCode, ushort productItemReference,
                                           out ProductItem productItem);

        /// <summary>
        /// This method forces the license services to update the license cache.
        /// </summary>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(8)]
        LicenseServiceError ForceCacheUpdate();

        /// <summary>
        /// This method requests a license status and holds the feature lock in case the requested information is cached and in case the allocate flag is set.
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="productCode">product code</param>
        /// <param name="featureCode">feature code</param>
        /// <param name="allocate">set flag to hold feature lock for cache access</param>
        /// <returns>LicenseStatus</returns>
        [RscMethod(9)]
        LicenseStatus GetLicenseStatusWithErrorInfo(uint firmCode, uint productCode, uint featureCode, bool allocate);

        /// <summary>
        /// Returns container instances id which supports requested CmActId
        /// </summary>
        /// <param name="firmCode">firm code</param>
        /// <param name="containerType">container type</param>
        /// <param name="cmActId">Cm act id</param>
        /// <param name="containerId">container id</param>
        /// <returns>LicenseServiceError</returns>
        [RscMethod(10)]
        LicenseServiceError GetContainerIdByCmActId(uint firmCode, [MaxStringSize(512)] string containerType,
                                                    [MaxStringSize(512)] string cmActId, [MaxStringSize(512)] out string containerId);
    }
}
