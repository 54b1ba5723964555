namespace dalnebex.Connect.Agents;

public sealed partial class AgentHistorianTool
{
	/// <summary>
	/// MaxSignals is spliced into the text, so the described limit follows the constant that Parse
	/// enforces.
	/// </summary>
	public string Description =>
		"Read-only aggregates of recorded signals from the historian: for 1 to " + MaxSignals +
		" signals between from and to (ISO-8601), optionally per window (seconds) and against thresholds " +
		"(signal -> number). Numeric signals give samples, min, max, avg and the counts above/at-or-below " +
		"the threshold; boolean signals give true/false samples, true share and transitions.";
}
