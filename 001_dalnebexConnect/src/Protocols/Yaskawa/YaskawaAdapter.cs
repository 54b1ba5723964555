using System.Text.Json;
using System.Text.Json.Serialization;
using dalnebex.Connect.ExternalIo;

namespace dalnebex.Connect.Protocols.Yaskawa;

internal interface IYaskawaClient : IDisposable
{
    string LicenseState { get; }
    void Connect(Config.YaskawaSettings settings);
    int[] ReadJointPulses();
    YaskawaStatus ReadStatus();
    byte[] ReadIo(int firstByte, int count);
    void WriteNetworkInput(ushort firstGroup, byte[] pair);
    object ReadVariable(char kind, int index);
    void WriteVariable(char kind, int index, object value);
}

internal enum YaskawaAddressKind { Axis, Io, Status, Variable }
