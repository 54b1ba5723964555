namespace dalnebex.Connect.Protocols.Pvi
{
	/// <summary>Identifies a task: id, name, owning CPU and address.</summary>
	public readonly record struct PviTaskHandle(long Id, string Name, string CpuName, string Address);
}
