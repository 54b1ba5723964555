/*
 * Defines the CLI's numeric exit codes, with 0 for success, and seams for starting a detached
 * gateway process and killing its process tree.
 */
namespace dalnebex.Connect.Cli;

public enum CliExitCode { Ok = 0, Error = 1, Usage = 2, Unlicensed = 3, Unreachable = 4, SeatsExhausted = 5, ServiceNotRunning = 6, FingerprintUnavailable = 7, Rejected = 8 }

public interface IDetachedGatewayLauncher
{
    IDetachedGatewayProcess Start(IReadOnlyList<string> gatewayArguments);
}

public interface IDetachedGatewayProcess : IDisposable
{
    void KillTree();
}
