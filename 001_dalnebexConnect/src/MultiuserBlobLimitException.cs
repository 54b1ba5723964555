namespace dalnebex.Connect;

public sealed partial class MultiuserBlobLimitException
{
    /// <param name="statusCode">413 when the room's blob is too large, 507 when the store's total quota is used up.</param>
    public MultiuserBlobLimitException(int statusCode)
        : base(statusCode == 507
            ? "The multiuser blob store has no room left for this checkpoint."
            : "The checkpoint exceeds the multiuser blob size limit.")
    {
        // Any status other than 507 gets the size-limit message but keeps its own code.
        StatusCode = statusCode;
    }
}
