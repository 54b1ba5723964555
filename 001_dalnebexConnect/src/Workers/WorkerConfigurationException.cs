/*
 * Defines a sealed exception carrying a message and an optional wrapped cause.
 */
namespace dalnebex.Connect.Workers;

public sealed class WorkerConfigurationException : Exception
{
    /// <summary>
    /// Omitting inner leaves InnerException null.
    /// </summary>
    public WorkerConfigurationException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
