using System;

namespace Evlarel.Plc.Meta.Commons
{

	#region StandardAttribute

	/// <summary>Standard attributes of a variable or port; ored, at most 8.</summary>
	[Flags]
	public enum StandardAttribute : byte
	{
		/// <summary>No attribute.</summary>
		None = 0,

		/// <summary>Input port.</summary>
		Input = 1,

		/// <summary>Output port.</summary>
		Output = 2,

		/// <summary>Retained over a restart.</summary>
		Retain = 4,

		/// <summary>Visible to OPC UA.</summary>
		Opc = 8,

		/// <summary>Visible to HMI.</summary>
		Ehmi = 16
	}

	#endregion
}
