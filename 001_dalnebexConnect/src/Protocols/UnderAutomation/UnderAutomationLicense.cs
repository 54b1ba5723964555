namespace dalnebex.Connect.Protocols.UnderAutomation;

/// <summary>Registers the UnderAutomation driver licences before a connection. No driver licence key ships
/// with the gateway, so nothing is registered and the drivers keep reporting their own licence state.</summary>
internal static class UnderAutomationLicense
{
    private static int _yaskawaChecked;
    private static int _staubliChecked;

    /// <summary>Number of registration passes made (one per driver).</summary>
    internal static int Registrations => _yaskawaChecked + _staubliChecked;

    internal static void RegisterYaskawa() => Interlocked.Exchange(ref _yaskawaChecked, 1);

    internal static void RegisterStaubli() => Interlocked.Exchange(ref _staubliChecked, 1);
}
