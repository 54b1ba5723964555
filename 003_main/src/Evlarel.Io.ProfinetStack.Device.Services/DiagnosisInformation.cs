/*
 * Describes one channel diagnosis entry for a submodule, in the form SetDiagnosis and
 * ClearDiagnosis take.
 */
using Evlarel.Io.ProfinetStack.System.Internal.Commons;

namespace Evlarel.Io.ProfinetStack.Device.Services.Internal
{
    /// <summary>
    /// Zero means no diagnosis; the other values are 0x8000-range codes for three channel diagnosis
    /// formats.
    /// </summary>
    public enum DiagnosisType : ushort
    {
        None = 0x0000,

        ChannelDiagnosis = 0x8000,

        ExtendedChannelDiagnosis = 0x8002,

        QualifiedChannelDiagnosis = 0x8003
    } ;

    public struct DiagnosisInformation
    {
        public SubmoduleAddress Address;

        public DiagnosisType UserStructureIdentifier; // USI

        public ushort ChannelErrorType; // CET

        public ushort ExtChannelErrorType; // ECET

        public uint ExtChannelAddValue; // ECET_ADD

        public ChannelQualifier QualifiedChannelQualifier;
    }
}
