/*
 * Turns a CLI outcome into either a versioned JSON envelope or a plain-text report, and maps
 * service rejection codes to fixed exit codes, messages and next steps. FromError and
 * PermissionDenied build the record, and Format renders it. Optional Data is rendered inline in
 * JSON mode, or flattened into one "name: value" line per top-level property in text mode.
 */
using System.Text.Json;

namespace dalnebex.Connect.Cli;

public sealed record CliResult(CliExitCode ExitCode, string Code, string Message, string NextStep, object? Data = null)
{
    /// <summary>
    /// Web defaults camel-case property names, so both JSON output and the text lines from
    /// FormatData use camelCase keys.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The JSON shape always carries contractVersion 1 and the numeric exit code, with data null
    /// when absent. The text shape is "CODE: message", a "Next:" line, then any data lines.
    /// </summary>
    public string Format(bool json)
        => json ? JsonSerializer.Serialize(new { contractVersion = 1, exitCode = (int)ExitCode, code = Code, message = Message, nextStep = NextStep, data = Data }, JsonOptions)
            : $"{Code}: {Message}\nNext: {NextStep}{FormatData()}";

    /// <summary>
    /// Returns an empty string for null Data. Otherwise every line starts with a newline so it can
    /// be appended directly after the Next line.
    /// </summary>
    private string FormatData()
    {
        if (Data is null) return string.Empty;
        var element = JsonSerializer.SerializeToElement(Data, JsonOptions);
        // Non-object data such as an array or number is printed whole on one line. For an object,
        // new { Device = "A", Count = 2 } becomes "\ndevice: A\ncount: 2": string values are
        // unquoted and other values keep their raw JSON text.
        return element.ValueKind != JsonValueKind.Object
            ? $"\n{element}"
            : string.Concat(element.EnumerateObject().Select(property => $"\n{property.Name}: {(property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText())}"));
    }

    /// <summary>
    /// Switch arms are tried top to bottom. Exact constant matches therefore win before the
    /// substring checks, and a null code falls through to the final arm, which reports
    /// "CLI_REJECTED" with exit code Rejected.
    /// </summary>
    public static CliResult FromError(string? code, CliRejectionDetail? detail = null) => code switch
    {
        CliRejectionCodes.TokenRequiredOrInvalid => new(CliExitCode.Rejected, code, "Sign in first: `rv-cli admin login`.", "Run `rv-cli admin login`; it opens the portal, then continue with `rv-cli admin unit list`.", null),
        CliRejectionCodes.DeviceLimitReached => new(CliExitCode.Rejected, code, "The service rejected this license: device limit reached.", $"Sign in on $Env:LOCALAPPDATA\\dalnebex\\licenses or release one of the listed devices in the customer portal {CliRejectionDetailExtensions.PortalUrlOrDefault(detail)}.", detail is null ? null : CliRejectionDetailExtensions.SingleHolderData(detail)),
        CliRejectionCodes.DemoUnauthorized => new(CliExitCode.Rejected, code, "This machine is not in the configured demo allowlist.", "Use an approved demo machine or update the service demo allowlist.", null),
        CliRejectionCodes.DemoStockLocked => new(CliExitCode.Rejected, code, "This live stock pack is permanently locked for this machine in demo mode.", "Use an approved demo machine or update the service demo allowlist.", null),
        CliRejectionCodes.DemoLimitReached => new(CliExitCode.Rejected, code, "The installation demo limit for this runtime was reached.", "Wait until the 14-day demo window ends or resume from the conductor; reinstalling the app does not reset the clock.", null),
        CliRejectionCodes.StartFirst => new(CliExitCode.Error, code, "Install the dalnebex runtime before applying this configuration.", "Select the demo in the dalnebex portal or install the runtime portal launcher, then retry apply.", null),
        CliRejectionCodes.InstallationClaimExpired => new(CliExitCode.Error, code, "The installation claim expired before completion.", "Start a fresh install claim in the dalnebex portal launcher, then retry the same command.", null),
        CliRejectionCodes.PortalFingerprintVerificationUnavailable => new(CliExitCode.FingerprintUnavailable, code, "Portal fingerprint verification is unavailable.", "Retry in a few minutes. If it persists, contact the operator.", null),
        CliRejectionCodes.LicensedSeatsExhausted => new(CliExitCode.SeatsExhausted, code, "All licensed dalnebex seats are in use.", "Start this demo's portal launcher with an available seat, or buy more seats in the customer portal.", null),
        CliRejectionCodes.CliServiceStartFailed => new(CliExitCode.ServiceNotRunning, code, "The dalnebex CLI service did not start.", "Start this runtime's portal install claim, then rerun apply. If it persists, collect `rv-cli admin diag`.", null),
        CliRejectionCodes.ServiceContractMismatch => new(CliExitCode.Error, code, "CLI and service contracts differ.", "Install the CLI package published by service `$Env:RV_CONNECT_SERVICE_URL` or use its recorded compatible CLI version.", null),
        CliRejectionCodes.ServiceStartInProgress => new(CliExitCode.ServiceNotRunning, code, "Service startup is already running on another CLI invocation.", "Wait one minute, then retry the same command.", null),
        CliRejectionCodes.LicenseRequiredForProEvents => new(CliExitCode.Error, code, "A Pro license is required for this command.", "Sign in with a Pro license, then retry the same command.", null),
        _ when code?.Contains("LICENSE_REQUIRED", StringComparison.Ordinal) == true => new(CliExitCode.Unreachable, code, "The dalnebex licensing service is unreachable and its auth policy is not public.", "Check that conductor is running and service health propagates.", null),
        _ when code?.Contains("SERVICE_CONTRACT_MISMATCH", StringComparison.Ordinal) == true ||
               code == CliRejectionCodes.LicenseCapabilitiesInvalid =>
            new(CliExitCode.Error, code, "The CLI cannot safely interpret the service handshake or license capabilities.", "Collect `rv-cli admin diag`; then install the CLI/service versions your provider recommends.", null),
        _ => new(CliExitCode.Rejected, code ?? "CLI_REJECTED", "The CLI command was rejected.", "Run `rv-cli admin check` with a valid token and service configuration.", null)
    };

    /// <summary>
    /// Data is left at its null default, so this result renders no data lines in either format.
    /// </summary>
    public static CliResult PermissionDenied(string directory) => new(
        CliExitCode.Error,
        CliRejectionCodes.LocalLicenseWriteFailed,
        $"Cannot write quarantine pending receipts in {directory}.",
        "Check local disk space and permissions, then retry; see docs/workspaces/CONNECT_CLI.md for your OS notes.");
}
