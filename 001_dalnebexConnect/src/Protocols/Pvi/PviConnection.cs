/*
 * Holds the settings for reaching a CPU and renders them as a compact text form that leaves out
 * the password.
 */
namespace dalnebex.Connect.Protocols.Pvi
{
	/// <summary>Where and how a CPU is reached.</summary>
	public sealed record PviCpuConnection(
		PviLineKind Line,
		string Host,
		int? Port = null,
		int CommunicationTimeoutMs = 1500,
		string UserName = null,
		string Password = null,
		int SourceStation = 1,
		int DestinationStation = 2,
		int LocalPort = 0,
		string ApplicationModuleFilter = null)
	{
		/// <summary>Module filter that stands for all applications.</summary>
		public const string AllApplicationModules = "*::";

		/// <summary>Compact summary without password.</summary>
		public override string ToString()
		{
			// The port is appended only when set and is formatted with the invariant culture, so
			// Port 4000 adds ":4000" while a null port adds nothing.
			string where = $"{Line}:{Host}" + (Port is int p ? $":{p.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : string.Empty);
			// Ina2000 lines show the station pair and local port; every other line kind shows the
			// timeout instead.
			string rest = Line is PviLineKind.Ina2000
				? $",station={SourceStation}→{DestinationStation},port={LocalPort}"
				: $",timeout={CommunicationTimeoutMs}";
			// User name and module filter are appended only when non-null.
			return $"{where}{rest}" + (UserName is not null ? $",user={UserName}" : string.Empty) + (ApplicationModuleFilter is not null ? $",module-filter={ApplicationModuleFilter}" : string.Empty);
		}
	}
}
