namespace Evlarel.Plc.Commons.Internal.Gds.Connections
{
	/// <summary>
	/// Specifies the type of a variable port
	/// </summary>
	public enum PortType
	{
		/// <summary>
		/// Zero is invalid, so a default PortType never passes as Task, Io or Component.
		/// </summary>
		None = 0,		//Port has invalid type
		Task = 1,		//Port is a task port, belongs to the logic
		Io = 2,			//Port is an Io port, belongs to a module
		Component = 3,	//Port is a component port, belongs to a component
	}
}
