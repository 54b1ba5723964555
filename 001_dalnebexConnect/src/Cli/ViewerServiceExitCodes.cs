namespace dalnebex.Connect.Cli;

/// <summary>
/// Canonical machine exit codes for service management.
/// </summary>
public static class ViewerServiceExitCodes
{
    /// <summary>
    /// Classifies an attach/start failure reason into its canonical code. Unknown reasons
    /// keep the generic failure status.
    /// </summary>
    public static int FromReason(string? reason) => reason?.Trim().ToLowerInvariant() switch
    {
        var r when r == caa.fqz.Bmf() || r == caa.fqz.BmF() || r == caa.fqz.Bmi() ||
            r == caa.fqz.BsT() || r == caa.fqz.Bst() || r == caa.fqz.BTI() => 10,
        var r when r == caa.fqz.apF() || r == caa.fqz.BTJ() || r == caa.fqz.BTj() => 11,
        var r when r == caa.fqz.BTk() || r == caa.fqz.BTL() => 12,
        var r when r == caa.fqz.BTK() || r == caa.fqz.BNh() => 13,
        var r when r == caa.fqz.Bmw() || r == caa.fqz.UD() => 14,
        var r when r == caa.fqz.apf() || r == caa.fqz.BTi() => 15,
        var r when r == caa.fqz.apg() || r == caa.fqz.BTm() || r == caa.fqz.apH() || r == caa.fqz.BTM() => 16,
        var r when r == caa.fqz.BsU() => 17,
        var r when r == caa.fqz.BTl() => 18,
        var r when r == caa.fqz.BNE() => 19,
        var r when r == caa.fqz.Bmz() => 20,
        _ => 1,
    };
}
