using System;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Commons.Runtime;

namespace Evlarel.System.Acf.Services.Internal
{
    [RscService("")]
    public interface IProcessManagerService
    {
        [RscMethod(1)]
        void ShutdownProcess();

        /// <summary>
        /// Library name and binary path are bounded to 512 characters and the main entry name to
        /// 64. The outcome comes back as a LoadLibraryResult with an error code and message.
        /// </summary>
        [RscMethod(2)]
        LoadLibraryResult LoadLibrary([MaxStringSize(512)] string libraryName,
                                      [MaxStringSize(512)] string binaryPath,
                                      [MaxStringSize(64)]  string mainEntryName,
                                      SharedLibraryMemoryLockOption sharedLibraryMemoryLockOption);

        [RscMethod(3)]
        void UnloadLibrary([MaxStringSize(512)] string libraryName);

        [RscMethod(4)]
        ComponentProperties CreateComponent([MaxStringSize(512)] string componentType,
                                            [MaxStringSize(512)] string componentName,
                                            [MaxStringSize(512)] string libraryName);

        [RscMethod(5)]
        void DestroyComponent([MaxStringSize(512)] string componentName);

        [RscMethod(6)]
        void InitializeComponent([MaxStringSize(512)] string componentName);

        [RscMethod(7)]
        void LoadComponentSettings([MaxStringSize(512)] string componentName,
                                   [MaxStringSize(512)] string settingsPath);

        [RscMethod(8)]
        void SetupComponentSettings([MaxStringSize(512)] string componentName);

        [RscMethod(9)]
        void SubscribeComponentServices([MaxStringSize(512)] string componentName);

        [RscMethod(10)]
        void LoadComponentConfig([MaxStringSize(512)] string componentName);

        [RscMethod(11)]
        void SetupComponentConfig([MaxStringSize(512)] string componentName);

        [RscMethod(12)]
        void PublishComponentServices([MaxStringSize(512)] string componentName);

        [RscMethod(13)]
        void StartComponent([MaxStringSize(512)] string componentName);

        [RscMethod(14)]
        void StopComponent([MaxStringSize(512)] string componentName);

        [RscMethod(15)]
        void ResetComponentConfig([MaxStringSize(512)] string componentName);

        [RscMethod(16)]
        void DisposeComponent([MaxStringSize(512)] string componentName);

        [RscMethod(17)]
        void PowerDownComponent([MaxStringSize(512)] string componentName);

        /// <summary>
        /// Same signature and bounds as ISystemManagerService.SetEnvironmentVariable.
        /// </summary>
        [RscMethod(18)]
        bool SetEnvironmentVariable([MaxStringSize(128)] string name,
                                    [MaxStringSize(512)] object value);

        [RscMethod(19)]
        void FireSystemEvent(SystemEvent systemEvent);

        [RscMethod(20)]
        [return: MaxStringSize(512)]
        string GetLibraryInfoItem([MaxStringSize(512)] string libraryName,
                                  LibraryInfoKind kind);

        [RscMethod(21)]
        [return: MaxStringSize(512)]
        string GetComponentInfoItem([MaxStringSize(512)] string componentName, ComponentInfoKind kind);

        [RscMethod(22)]
        int GetProcessId();

        /// <summary>
        /// Here the argument is a filename bounded to 256 characters, unlike the 64-character
        /// filemask of ISystemManagerService.LogEnvironmentVariables.
        /// </summary>
        [RscMethod(23)]
        void LogEnvironmentVariables([MaxStringSize(256)] string filename);
    }

    /// <summary>
    /// Members after None are numbered implicitly (Success = 1, FileNotFound = 2, and so on), so
    /// inserting one shifts every later value. A default result reads None, not Success.
    /// </summary>
    public enum LoadLibraryErrorCode : uint
    {
        None = 0,
        Success,
        FileNotFound,
        ShadowCopyFailed,
        ErrorLoadingLibrary,
        DeprecatedMainEntry,
        NoMainEntry,
    }

    /// <summary>
    /// Each value packs an event code in the low byte (EventMask) and flags in the upper 24 bits
    /// (FlagsMask). Example: Started | SystemError = 0x28 | 0x100 = 0x128, and masking with
    /// EventMask yields 40 again.
    /// </summary>
    [IgnoreAttribute()]
    public enum SystemEvent : uint
    {
        None        = 0x00000000,

        /// <summary>
        /// Event codes are spaced by 10 and must stay below 256 to fit inside EventMask.
        /// </summary>
        Linked      = 10,
        Initialized = 20,
        Loaded      = 30,
        Started     = 40,
        Stopping    = 50,
        Resetting   = 60,
        Disposing   = 70,
        Unlinking   = 80,

        // Flags
        FlagsMask   = 0xFFFFFF00,
        EventMask   = 0x000000FF,

        SystemError             = 0x00000100,
    }

    public struct ProcessInfo
    {
        [MaxStringSize(128)]
        public string Name;

        public int Id;
    }

    public struct LoadLibraryResult
    {
        public LoadLibraryErrorCode ErrorCode;

        [MaxStringSize(512)]
        public string Message;
    }
}
