namespace dalnebex.Connect.Workers;

/// <summary>Connection detail of a worker for the Test Dialog: connect time, bound read and write
/// signal counts and the last server status text.</summary>
internal sealed record ConnectionDetails(DateTimeOffset? ConnectedSince, int ReadSignals, int WriteSignals, string? LastStatus);
