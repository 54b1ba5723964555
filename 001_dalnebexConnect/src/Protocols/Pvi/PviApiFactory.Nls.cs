namespace dalnebex.Connect.Protocols.Pvi;

public static partial class PviApiFactory
{
    // NLS finds the "\n" of "\r\n" at index 1; ICU treats "\r\n" as one unit and does not find it there.
    private const string NlsProbeSource = "\r\n";
    private const string NlsProbeValue = "\n";
}
