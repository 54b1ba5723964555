using Microsoft.Extensions.Logging;
using dalnebex.Connect.Config;

namespace dalnebex.Connect.Protocols.PlcSimAdvanced;

/// <summary>Preflight + creation of the real in-proc API seam, split from <see cref="PlcSimAdvApiBridge"/>.</summary>
public static class PlcSimAdvApiFactory
{
    public const string NotBuiltWithApiReason =
        "This CONNECT build does not include the PLCSIM Advanced API (Protocols/PlcSimAdvanced/lib/ was empty at build time) — use the S7 interface instead.";

    /// <summary>Locate + load + version-probe. On success fills the path/version out-params and returns true;
    /// otherwise fills <paramref name="reason"/> (the ActivationReason wording).</summary>
    public static bool TryPreflight(PlcSimAdvancedSettings settings, out string reason, out string dllPath, out string apiVersion, ILogger logger = null)
    {
        // Both out-parameters start empty so that every return path has assigned them.
        dllPath = apiVersion = string.Empty;
        // Only the pinned API version is accepted. Any other version found fails the preflight
        // with its reason.
        if (!SiemensApiLocator.TryLocate(settings.ApiPathOverride, SiemensApiLocator.PinnedVersion, out dllPath, out apiVersion, out reason, logger: logger))
            return false;
        reason = null;
        return true;
    }

    /// <summary>Create the live bridge (path/version already validated by <see cref="TryPreflight"/>). Null + reason on failure.</summary>
    public static bool TryCreate(PlcSimAdvancedSettings settings, ILogger logger, out IPlcSimAdvApi api, out string reason)
    {
        api = null;
        if (!TryPreflight(settings, out reason, out var path, out var version, logger)) return false;
        // The hook is set before the bridge is constructed, because the bridge's constructor
        // already calls into the Siemens runtime.
        SiemensApiResolver.EnsureHooked(path, logger);
        // A failure inside the constructor becomes a reason string instead of an exception, as the
        // Try contract requires.
        try { api = new PlcSimAdvApiBridge(version); reason = null; return true; }
        catch (Exception ex) { reason = $"initializing the Siemens runtime failed ({path}): {ex.Message}"; return false; }
    }
}
