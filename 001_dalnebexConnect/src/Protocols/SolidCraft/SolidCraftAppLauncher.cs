using System.Diagnostics;

using Microsoft.Extensions.Logging;

using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>Starts SolidCraft when its control channel is enabled but refuses to connect.</summary>
public sealed class SolidCraftAppLauncher
{
	private readonly ISolidCraftProcessHost _host;
	private readonly ILogger _logger;
	private readonly Func<bool> _isWindows;
	private readonly Func<string, bool> _fileExists;
	private readonly Func<string> _localAppData;
	private readonly Func<string> _programFiles;
	private readonly Func<string> _controlFolder;
	private readonly Func<int, bool> _isProcessAlive;
	private readonly Func<bool> _isSolidCraftRunning;

	/// <summary>Initializes a new instance of the <see cref="SolidCraftAppLauncher" /> class.</summary>
	public SolidCraftAppLauncher(ISolidCraftProcessHost host, ILogger<SolidCraftAppLauncher> logger) : this(host, logger, null, null, null, null, null, null, null, null, null)
	{
	}

	/// <summary>Test constructor with injectable installation roots and host.</summary>
	internal SolidCraftAppLauncher(ISolidCraftProcessHost host, ILogger logger, Func<bool>? isWindows, Func<string, bool>? fileExists,
		Func<string>? localAppData, Func<string>? programFiles = null, Func<string>? controlFolder = null, Func<int, bool>? isProcessAlive = null,
		Func<bool>? isSolidCraftRunning = null, Func<IEnumerable<int>>? solidCraftSessionIds = null, Func<int>? currentSessionId = null)
	{
		_host = host;
		_logger = logger;
		// Every null hook falls back to the real environment.
		_isWindows = isWindows ?? OperatingSystem.IsWindows;
		_fileExists = fileExists ?? File.Exists;
		_localAppData = localAppData ?? (() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
		_programFiles = programFiles ?? (() => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
		_controlFolder = controlFolder ?? (() => Path.Combine(_localAppData(), SolidCraftProtocol.ApplicationFolder, SolidCraftProtocol.ControlFolderName));
		_isProcessAlive = isProcessAlive ?? IsProcessAlive;
		var sessionIds = solidCraftSessionIds ?? SolidCraftProcessSessionIds;
		var ownSession = currentSessionId ?? CurrentSessionId;
		// A process in another session does not own this machine's control folder or window.
		_isSolidCraftRunning = isSolidCraftRunning ?? (() =>
		{
			var own = ownSession();
			return sessionIds().Any(id => id == own);
		});
	}

	/// <summary>
	/// Any failure to look up the pid, including an unknown id or denied access, counts as not
	/// alive.
	/// </summary>
	private static bool IsProcessAlive(int pid)
	{
		try
		{
			using var process = Process.GetProcessById(pid);
			return !process.HasExited;
		}
		catch
		{
			return false;
		}
	}

	private static int CurrentSessionId()
	{
		using var process = Process.GetCurrentProcess();
		return process.SessionId;
	}

	private static IEnumerable<int> SolidCraftProcessSessionIds()
	{
		var ids = new List<int>();
		foreach (var process in Process.GetProcessesByName(SolidCraftProtocol.SolidCraftProcessName))
		{
			try
			{
				// SessionId can throw when the process exits meanwhile or access is denied.
				ids.Add(process.SessionId);
			}
			catch
			{
				// Race or insufficient rights: the process no longer counts.
			}
			finally
			{
				process.Dispose();
			}
		}

		return ids;
	}

	/// <summary>Gets a value indicating whether the platform can start SolidCraft.</summary>
	public bool IsWindows => _isWindows();

	/// <summary>
	/// Installation folders in probe order: per-user install, then per-machine install. Empty entries (no profile/programfiles) skipped.
	/// </summary>
	internal static IEnumerable<string> InstallFolders(string localAppData, string programFiles)
	{
		if (!string.IsNullOrEmpty(localAppData)) yield return PerUserInstallFolder(localAppData);
		if (!string.IsNullOrEmpty(programFiles)) yield return MachineInstallFolder(programFiles);
	}

	private static string PerUserInstallFolder(string localAppData) =>
		Path.Combine(localAppData, SolidCraftProtocol.ProgramsFolder, SolidCraftProtocol.ApplicationFolder);

	private static string MachineInstallFolder(string programFiles) =>
		Path.Combine(programFiles, SolidCraftProtocol.ApplicationFolder);

	/// <summary>Per-user executable location.</summary>
	public string DefaultExePath => Path.Combine(PerUserInstallFolder(_localAppData()), SolidCraftProtocol.ExeName);

	/// <summary>Per-machine (Program Files) executable location.</summary>
	public string ProgramFilesExePath => Path.Combine(MachineInstallFolder(_programFiles()), SolidCraftProtocol.ExeName);

	/// <summary>Resolves the executable: explicit path if present, otherwise per-user, otherwise per-machine installation.</summary>
	public string? ResolveExe(string? configured)
	{
		// A configured path that does not exist falls through to the install folders instead of
		// failing.
		if (!string.IsNullOrWhiteSpace(configured) && _fileExists(configured)) return configured;

		var defaultExe = DefaultExePath;
		if (_fileExists(defaultExe)) return defaultExe;

		var programFilesExe = ProgramFilesExePath;
		return _fileExists(programFilesExe) ? programFilesExe : null;
	}

	/// <summary>
	/// Port of the running SolidCraft instance, read from its discovery files. Null when no running SolidCraft writes the discovery
	/// files (absent or empty file, or a port written by a process that is already gone).
	/// </summary>
	public int? DiscoverPort()
	{
		try
		{
			var folder = _controlFolder();
			// The port file must hold an integer in 1..65535. Anything else means no usable
			// instance.
			if (!int.TryParse(File.ReadAllText(Path.Combine(folder, SolidCraftProtocol.PortFileName)).Trim(), System.Globalization.NumberStyles.Integer,
					System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535) return null;

			var portText = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
			var discoveryFile = new FileInfo(Path.Combine(folder, portText + SolidCraftProtocol.DiscoveryFileSuffix));
			// The port-named discovery file must exist and be non-empty. A port file alone is not
			// enough.
			if (!discoveryFile.Exists || discoveryFile.Length == 0) return null;

			// The port-named companion when present, otherwise the legacy file.
			var restartFile = Path.Combine(folder, portText + SolidCraftProtocol.RestartFileSuffix);
			if (!File.Exists(restartFile)) restartFile = Path.Combine(folder, SolidCraftProtocol.LegacyRestartFileName);
			// The restart file holds a pid. Only a parseable pid of a dead process rejects the
			// port. An absent or unparseable file leaves the port accepted.
			if (File.Exists(restartFile) && int.TryParse(File.ReadAllText(restartFile).Trim(), System.Globalization.NumberStyles.Integer,
					System.Globalization.CultureInfo.InvariantCulture, out var processId) && !_isProcessAlive(processId)) return null;

			return port;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// A live SolidCraft loads its companion library at startup even with the control port disabled, so its process is present
	/// while the control folder holds neither port nor discovery files. Distinguishes "no SolidCraft runs" from "SolidCraft runs
	/// without control integration". Checks only this bridge's session: control files follow the per-session AppData and a second
	/// RDP user's instance is invisible for the control channel anyway.
	/// </summary>
	public bool IsSolidCraftRunningWithoutControlPort()
	{
		try
		{
			// True only for a SolidCraft in this session whose control folder has no port file.
			return _isSolidCraftRunning()
				   && !File.Exists(Path.Combine(_controlFolder(), SolidCraftProtocol.PortFileName));
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Decides whether SolidCraft has to be started for an unreachable control port.</summary>
	internal static LaunchOutcome Decide(bool autoStart, bool isWindows, BridgeOwnerOrigin origin, bool portReachable, string? exe)
	{
		// The order matters. A reachable port wins even with auto-start off, and Disabled is
		// reported before NotLocal or ExeNotFound.
		if (portReachable) return LaunchOutcome.None;
		if (!autoStart || !isWindows) return LaunchOutcome.Disabled;
		if (origin != BridgeOwnerOrigin.Local) return LaunchOutcome.NotLocal;
		if (exe is null) return LaunchOutcome.ExeNotFound;
		return LaunchOutcome.Start;
	}

	/// <summary>
	/// Decision for a closed SolidCraft port, together with the resolved executable when a start is due.
	/// </summary>
	internal (LaunchOutcome Outcome, string? Exe) DecideForClosedPort(bool autoStart, BridgeOwnerOrigin origin, string? configuredExe)
	{
		var exe = ResolveExe(configuredExe);
		var outcome = Decide(autoStart, IsWindows, origin, false, exe);
		// The executable is handed back only when a start is due.
		return (outcome, outcome == LaunchOutcome.Start ? exe : null);
	}

	/// <summary>
	/// Validates the file SolidCraft should open and returns its full path. Returns null when the value is not a non-empty,
	/// fully qualified path to an existing .smod file: no relative path, no lookalike extension.
	/// </summary>
	public string? ValidateOpenFile(string? path)
	{
		if (string.IsNullOrWhiteSpace(path)) return null;
		try
		{
			// Relative paths are rejected before GetFullPath, so they are never resolved against
			// the working directory.
			if (!Path.IsPathFullyQualified(path)) return Reject(path, "not a fully qualified path");
			var full = Path.GetFullPath(path);
			// The extension is checked on the resolved path, ignoring case. "part.smod.txt" is
			// rejected.
			if (!string.Equals(Path.GetExtension(full), SolidCraftProtocol.SmodExtension, StringComparison.OrdinalIgnoreCase))
				return Reject(path, "extension is not " + SolidCraftProtocol.SmodExtension);
			if (!_fileExists(full)) return Reject(path, "file does not exist");
			return full;
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
		{
			return Reject(path, exception.Message);
		}
	}

	private string? Reject(string path, string reason)
	{
		_logger.LogWarning("No open file passed to SolidCraft: rejected path \"{Path}\" ({Reason}).", path, reason);
		return null;
	}

	/// <summary>Command line argument list of SolidCraft. An empty open file yields the bare port form.</summary>
	internal static IReadOnlyList<string> BuildArguments(int port, string? openFile)
	{
		var arguments = new List<string> {SolidCraftProtocol.PortArgument, port.ToString(System.Globalization.CultureInfo.InvariantCulture)};
		// The open file is one list entry, so a path with spaces stays a single argument.
		if (!string.IsNullOrEmpty(openFile)) arguments.Add(openFile);
		return arguments;
	}

	/// <summary>Starts SolidCraft on <paramref name="port" /> and lets it open <paramref name="openFile" />. Null on success, error text on failure.</summary>
	public string? TryStart(string exe, int port, string? openFile)
	{
		try
		{
			// Start failures are logged and returned as text; they never reach the caller as
			// exceptions.
			_host.Start(exe, BuildArguments(port, openFile));
			_logger.LogInformation("Started SolidCraft {Exe} on port {Port} with open file \"{OpenFile}\".", exe, port, openFile ?? "");
			return null;
		}
		catch (Exception exception)
		{
			_logger.LogWarning(exception, "Could not start SolidCraft {Exe}.", exe);
			return "SolidCraft " + exe + " could not be started: " + exception.Message;
		}
	}
}
