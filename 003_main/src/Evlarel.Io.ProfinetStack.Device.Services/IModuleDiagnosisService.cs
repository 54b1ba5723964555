/*
 * Component-scoped service that sets or clears a diagnosis entry on a submodule, with each call
 * answering with a bool.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    [RscComponentService]
    public interface IModuleDiagnosisService
    {
        [RscMethod(1)]
        bool SetDiagnosis(DiagnosisInformation diagnosis);

        [RscMethod(2)]
        bool ClearDiagnosis(DiagnosisInformation diagnosis);
    }
}
