namespace dalnebex.Connect.Config;

public sealed partial class ConnectConfig
{
    /// <summary>Configuration section of the trusted browser origins (<c>Program.ResolveTrustedOrigins</c> reads the same).</summary>
    public const string ConfigSection = "TRUSTED_ORIGINS";
}
