/*
 * Runs the executable directly with the given arguments, from its own folder.
 */
using System.Diagnostics;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>Starts the SolidCraft desktop application.</summary>
public sealed class SolidCraftProcessHost : ISolidCraftProcessHost
{
	/// <inheritdoc />
	public void Start(string exe, IReadOnlyList<string> arguments)
	{
		var startInfo = new ProcessStartInfo(exe) {UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? ""};
		foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
		// Only this handle is disposed, and SolidCraft keeps running; a null start becomes an
		// exception, which TryStart reports.
		using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start " + exe + ".");
	}
}
