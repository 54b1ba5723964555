namespace dalnebex.Connect.Api;

public static partial class StepImportEndpoints
{
    /// <summary>A quality label becomes part of the cache key: 1..32 of [a-z0-9_-] only.</summary>
    internal static bool IsSafeQualityLabel(string quality) =>
        quality.Length is > 0 and <= 32 && quality.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
}
