namespace dalnebex.Connect.Protocols.Pvi
{
	/// <summary>Identifies a connected CPU: id and name.</summary>
	public readonly record struct PviCpuHandle(long Id, string Name);

	/// <summary>Identifies a variable: id, object name, owning CPU and address.</summary>
	public readonly record struct PviVariableHandle(long Id, string Name, string CpuName, string Address);

	/// <summary>Separator between the module and the task or variable of a PVI name (<c>MODULE/Task:var</c>).</summary>
	public static class PviClient
	{
		/// <summary>
		/// Aliases PviScopes.Separator, so both names always give "/", and scope addresses are
		/// built with it.
		/// </summary>
		public const string Separator = PviScopes.Separator;
	}

	/// <summary>Scope spelling of PVI names.</summary>
	public static class PviScopes
	{
		/// <summary>Splits <c>module/</c> from the rest of a name.</summary>
		public const string Separator = "/";
	}
}
