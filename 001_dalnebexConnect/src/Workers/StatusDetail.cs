namespace dalnebex.Connect.Workers;

/// <summary>A worker's protocol-specific status, shown by the UI next to the common worker status.</summary>
public sealed record StatusDetail<T>(T Detail);
