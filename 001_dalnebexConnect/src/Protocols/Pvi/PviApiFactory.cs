using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect.Protocols.Pvi;

/// <summary>Creates the PVI bridge, or explains why the adapter cannot run.</summary>
public static partial class PviApiFactory
{
    public const string NotBuiltWithPviReason =
        "This CONNECT build does not include B&R PVI support (Protocols/Pvi/lib/ was empty at build " +
        "time) — use the OPC UA interface instead.";

    public const string IcuGlobalizationReason =
        "B&R PVI needs NLS globalization in this process (runtime option System.Globalization.UseNls=true, " +
        "set by the CONNECT build): with the .NET 8 default ICU, PviServices mis-parses PLC lists and " +
        "variables never connect.";

    /// <summary>
    /// True when the process runs with NLS globalization. Under ICU, PviServices mis-parses the
    /// PLC and variable lists and no variable ever connects.
    /// </summary>
    public static bool IsNlsGlobalizationActive()
        => CultureInfo.InvariantCulture.CompareInfo.IndexOf(NlsProbeSource, NlsProbeValue, CompareOptions.None) == 1;

    /// <summary>Whether this build carries the PVI adapter.</summary>
    public static bool IsBuiltWithPvi => true;

    /// <summary>
    /// Returns whether PVI features are usable and, when not, why. Touches no PVI runtime —
    /// only the build flag, the globalization mode and the <see cref="PviLocator"/> discovery.
    /// <paramref name="apiPathOverride"/> is the configured API folder; null means normal discovery.
    /// </summary>
    public static bool TryPreflight(string? apiPathOverride, [NotNullWhen(false)] out string? reason,
        out PviLocation location, ILogger? logger = null)
        => TryPreflight(apiPathOverride, IsBuiltWithPvi, PviLocatorEnvironment.Default,
            out reason, out location, logger, null);

    /// <summary>Preflight core over injected state (built-with-PVI, locator environment, globalization mode).</summary>
    internal static bool TryPreflight(string? apiPathOverride, bool builtWithPvi,
        PviLocatorEnvironment env, out string? reason, out PviLocation location,
        ILogger? logger = null, bool? nlsGlobalization = null)
    {
        // Out parameters must be assigned; location is only meaningful when true is returned.
        location = null!;
        // Checks run cheapest first, so the locator is never consulted for a build without PVI or
        // under ICU.
        if (!builtWithPvi)
        {
            reason = NotBuiltWithPviReason;
            return false;
        }
        // PVI needs NLS globalization; with ICU the PLC/variable lists never parse and nothing connects.
        if (!(nlsGlobalization ?? IsNlsGlobalizationActive()))
        {
            reason = IcuGlobalizationReason;
            return false;
        }
        // On failure TryLocate supplies the reason handed back to the caller.
        if (!PviLocator.TryLocate(apiPathOverride, env, out location, out reason, logger))
            return false;
        // Cleared explicitly so a successful preflight always yields a null reason.
        reason = null;
        return true;
    }

    /// <summary>
    /// NoInlining keeps the PviApiBridge reference out of TryCreate, so its assembly is resolved
    /// only when this method is compiled, after EnsureHooked has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IPviApi CreateBridge(ILogger? logger)
        => new PviApiBridge(logger);

    /// <summary>
    /// Create the real PVI bridge, or null with a human-readable reason.
    /// Callers must NOT expect an exception.
    /// </summary>
    public static bool TryCreate(string? apiPathOverride, ILogger? logger,
        [NotNullWhen(true)] out IPviApi? api, [NotNullWhen(false)] out string? reason)
    {
        api = null;
        // On failure the preflight reason is passed through unchanged.
        if (!TryPreflight(apiPathOverride, out reason, out var location, logger))
            return false;

        // Hook the assembly resolver before the bridge is created.
        PviResolver.EnsureHooked(location.ApiFolder, logger);
        // Any failure in the bridge constructor becomes a false return with a reason naming the
        // folder, so TryCreate never throws from here.
        try
        {
            api = CreateBridge(logger);
            reason = null;
            return true;
        }
        catch (Exception ex)
        {
            reason = $"PVI api found at '{location.ApiFolder}' but could not be initialized: {ex.Message}";
            return false;
        }
    }
}
