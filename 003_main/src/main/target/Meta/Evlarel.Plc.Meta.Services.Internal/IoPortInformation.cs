using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region IoPortInformation

	/// <summary>Contains information about all process ports given by Xios meta functionality.</summary>
	public struct IoPortInformation
	{
		/// <summary>Name of the process port</summary>
		[MaxStringSize(512)]
		public string Name;

		/// <summary>DataType of the process port e.g. Structure</summary>
		public DataType PortDataType;

		/// <summary>IoTypeIdentifier as defined in IoTypeIdentifier.</summary>
		public IoTypeIdentifier TypeIdentifier;

		/// <summary>Physical size of port in bytes and bits. For scalar types the values is constant for all I/O topics.</summary>
		public BitSize Size;

		/// <summary>A list of array dimensions the process port has in the order of its declaration. Always an empty list of dimensions for variables without any array dimensions. Valid for all I/O topics and child types.</summary>
		public ArrayDimension[] ArrayDimensions;

		/// <summary>Standard attributes such as Description,OpcUaNodeId or Symbol. Flag space which can be ored to encode at most 8 standard attributes. See enum StandardAttribute for details</summary>
		public StandardAttribute StandardAttributes;

		/// <summary>Custom attributes specified by developer, could be empty list if not available.</summary>
		public CustomAttribute[] CustomAttributes;

		/// <summary>Id of I/O topic (integer) e.g. /Pcwe/Process/Internal/IopetInTopic or /Pcwe/Process/Internal/IopetOutTopic for scalar port, NULL if not scalar</summary>
		public uint BufferId;

		/// <summary>Physical offset of the type inside the given port in bytes and bits.</summary>
		public BitSize Offset;
	}

	#endregion
}
