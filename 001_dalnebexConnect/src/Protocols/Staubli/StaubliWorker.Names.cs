/*
 * Defines the text prefixes for the Staubli worker's name and owner strings.
 */
namespace dalnebex.Connect.Protocols.Staubli;

public sealed partial class StaubliWorker
{
    private const string WorkerNamePrefix = "Staubli:";
    private const string WorkerOwnerPrefix = "StaubliWorker:";
}
