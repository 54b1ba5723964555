using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.System.Acf.Services.Internal;

namespace Evlarel.System.Acf.Services.Internal
{
    [RscService("Evlarel")]
    public interface ISystemManagerService
    {
        [RscMethod(1)]
        void Shutdown();

        [RscMethod(2)]
        void PowerDown(bool async = false);

        [RscMethod(3)]
        void Restart();

        [RscMethod(4)]
        bool GetEnvironmentVariable([MaxStringSize(128)] string name,
                                    [MaxStringSize(512)] out string value);

        /// <summary>
        /// The value is typed object but bounded to 512 characters, the same limit
        /// GetEnvironmentVariable applies to the value it returns.
        /// </summary>
        [RscMethod(5)]
        bool SetEnvironmentVariable([MaxStringSize(128)] string name,
                                    [MaxStringSize(512)] object value);

        [RscMethod(6)]
        [return: MaxStringSize(128)]
        string[] GetApplicationNames();

        /// <summary>
        /// Both the deprecated name and its replacement are bounded to 128 characters, matching the
        /// variable names in Get and SetEnvironmentVariable.
        /// </summary>
        [RscMethod(7)]
        bool ResolveDeprecatedVariableName([MaxStringSize(128)] string name,
                                           [MaxStringSize(128)] out string newName);

        [RscMethod(8)]
        [return: MaxStringSize(512)]
        string[] GetComponentsOfType([MaxStringSize(512)] string typeName);

        [RscMethod(9)]
        [return: MaxStringSize(128)]
        string GetProcessNameOfComponent([MaxStringSize(512)] string componentName);

        [RscMethod(10)]
        ProcessInfo[] GetProcessesInfo();

        [RscMethod(11)]
        void LogEnvironmentVariables([MaxStringSize(64)] string filemask);

        [RscMethod(12)]
        void EnableWaitingForStartFinished();

        [RscMethod(13)]
        void SetStartFinished();
    }
}
