using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Nm.Services;

namespace Evlarel.System.Monitoring.Services.Internal
{
    #region IMonitorConfigService
    [RscService("Evlarel")]
    public interface IMonitorConfigService
    {
        /// <summary>
        /// Success is reported only through the out result's Succeeded field, since none of the
        /// Register methods returns a value.
        /// </summary>
        [RscMethod(1)]
        void RegisterProcessDiedEvent(ProcessDiedEventConfigParam configParam,
                                      out MonitorConfigServiceResult result);

        [RscMethod(2)]
        void RegisterSystemCpuLoadEvent(SystemCpuLoadEventConfigParam configParam,
                                        out MonitorConfigServiceResult result);

        [RscMethod(3)]
        void RegisterSystemMemLoadEvent(SystemMemLoadEventConfigParam configParam,
                                        out MonitorConfigServiceResult result);

        [RscMethod(4)]
        void RegisterTemperatureEvent(TemperatureEventConfigParam configParam,
                                      out MonitorConfigServiceResult result);

        [RscMethod(5)]
        void RegisterHumidityEvent(HumidityEventConfigParam configParam,
                                   out MonitorConfigServiceResult result);
    }
    #endregion

    #region Definitions

    /// <summary>
    /// None is the zero value, so a default SystemMemLoadEventConfigParam carries MemType.None.
    /// SensorType and ThresholdCheckDirection follow the same pattern.
    /// </summary>
    public enum MemType
    {
        None,
        Ram,
        OFs
    }

    public struct ProcessDiedEventConfigParam
    {
        public CommonEventConfigParam CommonParam;

        /// <summary>
        /// This is Int32 like ProcessInfo.Id and IProcessManagerService.GetProcessId, so either
        /// value fits here without conversion.
        /// </summary>
        public Int32 MonitoringPid;
    }

    public enum SensorType
    {
        None,
        Board,
        Cpu
    }

    public struct SystemCpuLoadEventConfigParam
    {
        public ThresholdEventConfigParam ThresholdParam;

        public UInt32 CpuAffinity;

        public UInt32 CheckLevel;
    }

    public struct SystemMemLoadEventConfigParam
    {
        public ThresholdEventConfigParam ThresholdParam;

        public MemType Mem;
    }

    public struct TemperatureEventConfigParam
    {
        public ThresholdEventConfigParam ThresholdParam;

        public SensorType Sensor;
    }

    public enum ThresholdCheckDirection
    {
        None,
        Upper,
        Lower
    }

    /// <summary>
    /// Both thresholds are signed 64-bit, and each bound has its own duration in milliseconds. A
    /// default struct has CheckDirection None.
    /// </summary>
    public struct ThresholdEventConfigParam
    {
        public CommonEventConfigParam CommonParam;

        public ThresholdCheckDirection CheckDirection;

        public Int64 LowerThreshold;

        public UInt32 LowerDurationMs;


        public Int64 UpperThreshold;

        public UInt32 UpperDurationMs;
    }

    public enum WatchdogConfigId
    {
        None
    }

    public enum WatchdogConfigResult
    {
        None,
        UnknownError,
        UnknownConfig,
        AuthorizationFailure,
        IncompatibleType,
        InvalidFormat,
        InvalidParameter,
        OutOfRange
    }

    #region Interface IWatchdogConfigService

    [RscService("Evlarel")]
    public interface IWatchdogConfigService
    {
        [RscMethod(1)]
        WatchdogReadResult Read(WatchdogConfigId id);

        [RscMethod(2)]
        WatchdogConfigResult Write(WatchdogConfigId id,
                                   [MaxStringSize(512)] object value);
    }
    #endregion

    #region Interface IWatchdogInfoService

    [RscService("Evlarel")]
    public interface IWatchdogInfoService
    {
        [RscMethod(1)]
        WatchdogStatusInfo GetWatchdogStatusInfo(out UInt32 rebootCounter);

        [RscMethod(2)]
        void QuitWatchdog();
    }

    public enum WatchdogStatusInfo : byte
    {
        None,
        NoWatchdog,
        WatchdogOccurred,
        WatchdogQuit
    }
    #endregion

    /// <summary>
    /// Shared by every event type: ProcessDiedEventConfigParam embeds it directly, and the
    /// threshold-based events embed it through ThresholdEventConfigParam.
    /// </summary>
    public struct CommonEventConfigParam
    {
        [MaxStringSize(256)]
        public String Name;

        public UInt32 CheckPeriodMs;

        public Severity NotifySeverity;
    }

    public struct HumidityEventConfigParam
    {
        public ThresholdEventConfigParam ThresholdParam;

        public SensorType Sensor;
    }

    public struct MonitorConfigServiceResult
    {
        public bool Succeeded;

        [MaxStringSize(256)]
        public String NotificationName;

        /// <summary>
        /// Each entry is bounded to 256 characters, the same as NotificationName.
        /// </summary>
        [MaxStringSize(256)]
        public String[] AddInfos;
    }

    #region Watchdog Result

    /// <summary>
    /// Value is typed object under the same 512-character bound as IWatchdogConfigService.Write.
    /// ErrorCode None is the zero value.
    /// </summary>
    public struct WatchdogReadResult
    {
        public WatchdogConfigResult ErrorCode;

        [MaxStringSize(512)]
        public object Value;
    }
    #endregion

    #endregion
}
