/*
 * Reads the StepImport, JtImport and UsdImport configuration sections into immutable option
 * objects. Each From builds a default instance first and keeps its value wherever the configured
 * text is missing or unparseable.
 */
namespace dalnebex.Connect.Core;

/// <summary>Options from the StepImport configuration section.</summary>
public sealed class StepImportOptions
{
    public bool Enabled { get; init; } = true;
    public long MaxUploadBytes { get; init; } = 268_435_456;                  // 256 MiB
    public int RateLimitPerMinute { get; init; } = 10;
    public int MaxConcurrentConversions { get; init; } = 2;

    public static StepImportOptions From(IConfiguration configuration)
    {
        var s = configuration.GetSection("StepImport");
        // The default instance is the one source of fallback values, so editing an initializer
        // changes both the plain default and the fallback.
        var defaults = new StepImportOptions();
        // bool.TryParse accepts true or false in any letter case; any other text keeps Enabled at
        // true.
        return new StepImportOptions
        {
            Enabled = bool.TryParse(s["Enabled"], out var enabled) ? enabled : defaults.Enabled,
            MaxUploadBytes = ImportOptionValues.Positive(s["MaxUploadBytes"], defaults.MaxUploadBytes),
            RateLimitPerMinute = (int)ImportOptionValues.Positive(s["RateLimitPerMinute"], defaults.RateLimitPerMinute),
            MaxConcurrentConversions = (int)ImportOptionValues.Positive(s["MaxConcurrentConversions"], defaults.MaxConcurrentConversions),
        };
    }
}

/// <summary>Options from the JtImport configuration section.</summary>
public sealed class JtImportOptions
{
    public static readonly string[] Lods = ["fine", "medium", "coarse"];

    public bool Enabled { get; init; } = true;
    public long MaxUploadBytes { get; init; } = 268_435_456;                  // 256 MiB
    public int RateLimitPerMinute { get; init; } = 10;
    public string DefaultLod { get; init; } = "medium";

    /// <summary>
    /// Array.IndexOf compares with ordinal equality, so "Fine" and null are rejected; From
    /// lowercases before calling this.
    /// </summary>
    public static bool IsValidLod(string? lod) => lod is not null && Array.IndexOf(Lods, lod) >= 0;

    public static JtImportOptions From(IConfiguration configuration)
    {
        var s = configuration.GetSection("JtImport");
        var defaults = new JtImportOptions();
        // Trimming and lowercasing let " Fine " select fine, while an unknown word such as "high"
        // falls back to medium.
        var lod = s["DefaultLod"]?.Trim().ToLowerInvariant();
        return new JtImportOptions
        {
            Enabled = bool.TryParse(s["Enabled"], out var enabled) ? enabled : defaults.Enabled,
            MaxUploadBytes = ImportOptionValues.Positive(s["MaxUploadBytes"], defaults.MaxUploadBytes),
            RateLimitPerMinute = (int)ImportOptionValues.Positive(s["RateLimitPerMinute"], defaults.RateLimitPerMinute),
            DefaultLod = IsValidLod(lod) ? lod! : defaults.DefaultLod,
        };
    }
}

/// <summary>Options from the UsdImport configuration section.</summary>
public sealed class UsdImportOptions
{
    public bool Enabled { get; init; } = true;
    /// <summary>Data folder under which usd-import/conversions holds the converted models.</summary>
    public string DataRoot { get; init; } = AppContext.BaseDirectory;
    public long MaxUploadBytes { get; init; } = 1_073_741_824;                // 1 GiB
    public int RateLimitPerMinute { get; init; } = 10;

    /// <summary>
    /// DataRoot comes from the caller, not from the section, and replaces the application-base
    /// default.
    /// </summary>
    public static UsdImportOptions From(IConfiguration configuration, string dataRoot)
    {
        var s = configuration.GetSection("UsdImport");
        var defaults = new UsdImportOptions();
        return new UsdImportOptions
        {
            Enabled = bool.TryParse(s["Enabled"], out var enabled) ? enabled : defaults.Enabled,
            DataRoot = dataRoot,
            MaxUploadBytes = ImportOptionValues.Positive(s["MaxUploadBytes"], defaults.MaxUploadBytes),
            RateLimitPerMinute = (int)ImportOptionValues.Positive(s["RateLimitPerMinute"], defaults.RateLimitPerMinute),
        };
    }
}

internal static class ImportOptionValues
{
    /// <summary>
    /// The Integer style allows surrounding spaces and a sign, but no thousands separator or
    /// decimal point. So " 20 " gives 20, while "1,000", "2.5", "0" and "-3" all give the fallback.
    /// </summary>
    internal static long Positive(string? raw, long fallback) =>
        long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : fallback;
}
