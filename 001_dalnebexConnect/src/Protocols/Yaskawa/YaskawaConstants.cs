namespace dalnebex.Connect.Protocols.Yaskawa;

/// <summary>Licence state shown before the driver has reported one.</summary>
internal static class YaskawaLicenseStates
{
    internal const string Missing = "Missing";
}

/// <summary>Diagnostic texts of the Yaskawa driver seam.</summary>
internal static class DiagnosticKeys
{
    internal const string YaskawaStatusMember = "Yaskawa status member must be servo, running, alarm, hold, teach, play, busy, error or operating";
    internal const string YaskawaLicenseExplicit = "UnderAutomation Yaskawa license rejected";
    internal const string YaskawaNetworkInWidth = "Yaskawa network input writes take one pair of groups starting at an odd group 1..255";
    internal const string YaskawaVariableKind = "Yaskawa variable kind must be B, I, D or R";
}
