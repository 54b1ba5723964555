namespace dalnebex.Connect;

/// <summary>Product name and typeface of the desktop windows (splash screen).</summary>
public static class ProductInfo
{
    /// <summary>
    /// These are constants, so assemblies that use them hold copies and need rebuilding when they
    /// change.
    /// </summary>
    public const string SplashTitle = "dalnebex.Connect";
    public const string FontFamily = "Segoe UI";
}
