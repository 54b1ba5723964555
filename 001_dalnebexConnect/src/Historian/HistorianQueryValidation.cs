
/*
 * Declares an ArgumentException subtype whose only constructor passes a message to its base.
 */
namespace dalnebex.Connect.Historian;

public sealed class HistorianValidationException : ArgumentException
{
    public HistorianValidationException(string message)
        : base(message)
    {
    }
}
