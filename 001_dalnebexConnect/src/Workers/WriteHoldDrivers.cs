namespace dalnebex.Connect.Workers;

/// <summary>
/// Reasons a manager places write holds with (<see cref="WorkerBase.HoldWrites"/>). None starts with
/// "handover": that prefix marks the planned-stop fence, which a handover may replace.
/// </summary>
internal static class WriteHoldDrivers
{
    /// <summary>Writes wait until the viewer's document has been reconciled with the device.</summary>
    public const string DocumentReconcile = "document reconcile";
}
