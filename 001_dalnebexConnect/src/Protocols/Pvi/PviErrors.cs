namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>
/// Known PVI result / task / access-status codes we classify.
/// </summary>
internal static class PviErrors
{
    public const int LicenceOrManager = 12040;

    /// <summary>Maps a PVI error code to a category.</summary>
    public static PviErrorCategory Classify(int code)
    {
        // Any code not listed here, including zero and negative values, falls to Other.
        return code switch
        {
            11020 or 11021 or 11022 => PviErrorCategory.ConnectionLost,
            LicenceOrManager => PviErrorCategory.LicenceOrManager,
            11033 or 12003 => PviErrorCategory.VariableNotFound,
            12034 => PviErrorCategory.NotWritable,
            12036 => PviErrorCategory.TypeMismatch,
            _ => PviErrorCategory.Other,
        };
    }
}
