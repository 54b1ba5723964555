using System;
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Controller.Services.Internal
{
    /// <summary>
    /// Cyclic communication parameters that ReConfigureAll applies to every application relation
    /// during runtime.
    /// </summary>
    public struct ArConfiguration
    {
        /// <summary>
        /// Both fields are plain ushort with no range enforced here, so any value from 0 to 65535
        /// can reach ReConfigureAll.
        /// </summary>
        public ushort ReductionRatio;

        public ushort DataHoldFactor;
    }

    /// <summary>
    /// Request entry for GetAttributeValues: one AR user id and the names of the attributes to read
    /// for it.
    /// </summary>
    [WbmAttribute]
    public struct ArAttributeValue
    {
        /// <summary>
        /// ushort, as in ArDataResult2, DeviceIdentityInfo2 and GetDeviceIdentityInfo; DeviceWbm
        /// and DeviceWbmResult hold the AR user id as uint, so values crossing between them need a
        /// conversion.
        /// </summary>
        public UInt16 ArUserId;

        [MaxStringSize(256)]
        public string[] AttributeNames;
    }

    /// <summary>
    /// Answer for one AR in GetAttributeValues; ArUserId ties the results to the ArAttributeValue
    /// entry that asked for them.
    /// </summary>
    [WbmAttribute]
    public struct ArDataResult2
    {
        public ushort ArUserId;

        public ArDataResult[] ArDataResults;
    }

    /// <summary>
    /// The requested NodeID sits beside its info, so each entry identifies its node without relying
    /// on array position.
    /// </summary>
    [WbmAttribute]
    public struct NodeIdentityInfo2
    {
        public uint NodeID;

        public NodeIdentityInfo Info;
    }

    /// <summary>
    /// Same pairing as NodeIdentityInfo2, keyed by the ushort AR user id passed to
    /// GetDeviceIdentityInfo.
    /// </summary>
    [WbmAttribute]
    public struct DeviceIdentityInfo2
    {
        public ushort ArUserID;

        public DeviceIdentityInfo Info;
    }

    /// <summary>
    /// Request key for GetChannelErrorTypeInfo; the two error types are 16-bit like
    /// ChannelErrorType and ExtChannelErrorType in DiagnosisInformation.
    /// </summary>
    [WbmAttribute]
    public struct ChannelErrorTypeInfoValue
    {
        public UInt32 Id;
        public UInt32 NodeID;
        public UInt16 ChannelErrorType;
        public UInt16 ExtChannelErrorType;
    }

    /// <summary>
    /// Keeps the request Value next to its Info, so each result names the entry it answers.
    /// </summary>
    [WbmAttribute]
    public struct ChannelErrorTypeInfo2
    {
        public ChannelErrorTypeInfoValue Value;
        public ChannelErrorTypeInfo Info;
    }
    [WbmAttribute]
    public struct UsiDiagnosisDetailInformation2
    {
        public UsiDiagnosisInfoValue InfoValue;
        public UsiDiagnosisDetailInformation DetailInfo;
    }

    /// <summary>
    /// Request key for GetUsiDiagnosisInfo, located by Id and NodeID; the result type repeats it as
    /// InfoValue.
    /// </summary>
    [WbmAttribute]
    public struct UsiDiagnosisInfoValue
    {
        public UInt32 Id;
        public UInt32 NodeID;
        public UsiDiagnosisInformation Info;
    }

    /// <summary>
    /// Zero is None, so a default value selects neither First nor Second.
    /// </summary>
    public enum SrlType : byte
    {
        None   = 0x00,
        First  = 0x01,
        Second = 0x02,
    }

    /// <summary>
    /// Input to SetDataIfPnDeviceHasWbm: an AR user id with the device IP address held as text.
    /// </summary>
    [WbmAttribute]
    public struct DeviceWbm
    {
        public uint ArUserId;
        [MaxStringSize(64)]
        public string IpAdr;
    }

    /// <summary>
    /// Output entry of GetResultIfPnDeviceHasWbm; a default entry reads as a device without WBM.
    /// </summary>
    [WbmAttribute]
    public struct DeviceWbmResult
    {
        public uint ArUserId;
        public bool DeviceHasWbm;
    }

    /// <summary>
    ///     Provides functionality to start, stop and configure AR0
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface IArControlService
    {
        /// <summary>
        ///     Starts all ARs which include start, parameter, command phase
        /// </summary>
        [RscMethod(1)]
        void StartAll();

        /// <summary>
        ///     Starts the first N devices (valid range 1 to n)
        ///     The output value cannot exceed the input value passed in.
        /// </summary>
        [RscMethod(2)]
        uint StartN(uint count);

        /// <summary>
        ///     Starts n device by specific firstStationName(valid range 1 to n)
        ///     The output value cannot exceed the input value passed in.
        /// </summary>
        [RscMethod(3)]
        uint StartByStationName([MaxStringSize(512)] string firstStationName, uint count);

        /// <summary>
        ///     Starts the devices with the given station names
        /// </summary>
        [RscMethod(4)]
        void StartByListOfStationNames([MaxStringSize(512)] string[] stationNames);

        /// <summary>
        ///     AR0 shut down AR's on all physical channels
        /// </summary>
        [RscMethod(5)]
        void StopAll();

        /// <summary>
        ///     Reconfigure cyclic communication parameters of application relations during runtime.
        /// </summary>
        [RscMethod(6)]
        void ReConfigureAll(ArConfiguration configuration);
    }

    /// <summary>
    ///     Provides diagnosis functionality for AR0 access
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    [WbmAttribute]
    public interface IDiagnosisService
    {
        /// <summary>
        ///     Return actual diagnosis change counter
        /// </summary>
        [RscMethod(1)]
        uint GetDiagnosisChangeCounter();

        /// <summary>
        ///     Return actual element index of the project information table when it was set for all devices, otherwise return
        ///     NoneProjChangeCounter
        /// </summary>
        [RscMethod(2)]
        uint GetProjectChangeCounter();
    }

    /// <summary>
    ///     Provides info functionality for AR0 access for WBM
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    [WbmAttribute]
    public interface IInfoService
    {
        /// <summary>
        ///     Returns a list of the attached attribute values for the given AR user Ids.
        /// </summary>
        /// <param name="arAttributeValues">Application Relations</param>
        /// <returns>A list of the attribute values for the ARs</returns>
        [RscMethod(1)]
        [return: Enumeration]
        ArDataResult2[] GetAttributeValues(ArAttributeValue[] arAttributeValues);

        /// <summary>
        ///     Gets the manufacturer specific identification values for ARs
        /// </summary>
        /// <param name="arUserIDs">Devices</param>
        /// <param name="language">Language for location information</param>
        /// <returns> List of the device identification information</returns>
        [RscMethod(2)]
        [return: Enumeration]
        DeviceIdentityInfo2[] GetDeviceIdentityInfo(ushort[] arUserIDs,
            [MaxStringSize(6)] string language = "");

        /// <summary>
        ///     Gets the manufacturer specific identification values for nodes
        /// </summary>
        /// <param name="nodeIDs">Node IDs</param>
        /// <param name="language">Language for location information. When empty no location information will be provided</param>
        /// <returns>List of the node identification information</returns>
        [RscMethod(3)]
        [return: Enumeration]
        NodeIdentityInfo2[] GetNodeIdentityInfo(uint[] nodeIDs, [MaxStringSize(6)] string language = "");

        /// <summary>
        ///     Gets the channel error info.
        /// </summary>
        /// <param name="language">Language for location information. When empty no location information will be provided</param>
        [RscMethod(4)]
        [return: Enumeration]
        ChannelErrorTypeInfo2[] GetChannelErrorTypeInfo(ChannelErrorTypeInfoValue[] channelErrorTypeInfoValues, [MaxStringSize(6)] string language = "");

        /// <summary>
        ///     Gets the usi diagnosis info.
        /// </summary>
        /// <param name="language">Language for location information. When empty no location information will be provided</param>
        [RscMethod(5)]
        [return: Enumeration]
        UsiDiagnosisDetailInformation2[] GetUsiDiagnosisInfo(UsiDiagnosisInfoValue[] usiDiagnosisInfoValues, [MaxStringSize(6)] string language = "");

        /// <summary>
        /// Store the IP address of a device if it supports WBM.
        /// </summary>
        /// <param name="deviceWbms">Devices</param>
        [RscMethod(6)]
        void SetDataIfPnDeviceHasWbm(DeviceWbm[] deviceWbms);

        /// <summary>
        /// Indicate that WBM service and store IP address of Profinet controller are read by PhysNic
        /// </summary>
        /// <param name="deviceWbmResults">Devices</param>
        [RscMethod(7)]
        void GetResultIfPnDeviceHasWbm([Enumeration] out DeviceWbmResult[] deviceWbmResults, out bool checkOfAllPnDevices);
    }

    /// <summary>
    /// Redundancy type and primary role are set by separate calls, so one can change without the
    /// other.
    /// </summary>
    [RscService(RscConstants.EvlarelFrameworkProductName)]
    public interface ISrlControlService
    {
        [RscMethod(1)]
        void SetSrlRedundancy(SrlType type);

        [RscMethod(2)]
        void SetIsPrimary(bool isPrimary);
    }

}
