namespace dalnebex.Connect.Licensing;

/// <summary>One activated machine, as reported by the license server inside error responses.</summary>
/// <param name="Hostname">Hostname the seat was activated with.</param>
/// <param name="ActivatedAt">UTC timestamp of the activation.</param>
public sealed record LicenseSeatHolder(string Hostname, string ActivatedAt);
