namespace dalnebex.Connect.Security;

/// <summary>
/// The trust decision taken for a request's Origin, kept in the request items under <see cref="ItemKey"/>.
/// </summary>
public sealed record OriginAdmission(string? Origin, OriginReason Reason)
{
    /// <summary>
    /// Key under HttpContext.Items; readers must use this same string to find the admission.
    /// </summary>
    public const string ItemKey = "rv.origin.admission";

    /// <summary>True when the admission rests on a configured or paired origin, which can be taken back.</summary>
    public bool IsRevocable => Origin != null && Reason is OriginReason.Configured or OriginReason.Paired;
}
