/*
 * Required data root and origin for the viewer service, with platform flags defaulting to the
 * current OS.
 */
namespace dalnebex.Connect.Core;

public sealed class ViewerServiceOptions
{
    public required string DataRoot { get; init; }
    public required Uri Origin { get; init; }
    public bool IsWindows { get; init; } = OperatingSystem.IsWindows();
    public bool IsLinux { get; init; } = OperatingSystem.IsLinux();
}
