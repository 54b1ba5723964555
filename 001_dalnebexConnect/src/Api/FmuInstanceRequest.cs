/*
 * Request body records describing an FMU instance: its key, hash, signal mappings, stepping
 * options and optional start-value overrides.
 */
namespace dalnebex.Connect.Api;

public sealed record FmuInstanceRequest(
    string InstanceKey,
    string Sha256,
    List<FmuSignalRequest> Signals,
    bool AllowWebToPlc,
    double? StepSize,
    double? Tolerance,
    Dictionary<string, string>? StartOverrides = null);

public sealed record FmuSignalRequest(
    string Name,
    uint ValueReference,
    string DataType,
    string Direction);
