using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Commons.Meta
{

	#region ChildTypeInfo

	/// <summary>Information about a child (field, element) of a type.</summary>
	public struct ChildTypeInfo
	{
		/// <summary>Name of child.</summary>
		[MaxStringSize(512)]
		public string Name;

		/// <summary>Type of child.</summary>
		public DataType ChildDataType;

		/// <summary>TypeIdentifier of child.</summary>
		public TypeIdentifier TypeIdentifier;

		/// <summary>Size of child in bytes.</summary>
		public uint Size;

		/// <summary>Offset of child inside its parent in bytes.</summary>
		public uint Offset;

		/// <summary>Standard attributes, see enum StandardAttribute.</summary>
		public StandardAttribute StandardAttributes;
	}

	#endregion
}
