using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region IoChildTypeInfo

	/// <summary>Used by xios meta service to provide information about child types like structs arrays pointers references etc from an I/O-Exchange type.</summary>
	public struct IoChildTypeInfo
	{
		/// <summary>Name of child.</summary>
		[MaxStringSize(512)]
		public string Name;

		/// <summary>Type of child.</summary>
		public DataType ChildDataType;

		/// <summary>TypeIdentifier of child.</summary>
		public IoTypeIdentifier TypeIdentifier;

		/// <summary>Physical size of the type in bytes and bits</summary>
		public BitSize Size;

		/// <summary>A list of array dimensions the type has in the order of its declaration. Always an empty list of dimensions for a non array type.</summary>
		public ArrayDimension[] ArrayDimensions;

		/// <summary>Standard attributes such as tag or runtimeAccess. Flag space which can be ored to encode at most 8 standard attributes. See enum StandardAttribute for details</summary>
		public StandardAttribute StandardAttributes;

		/// <summary>Custom attributes specified by developer, could be empty list if not available.</summary>
		public CustomAttribute[] CustomAttributes;

		/// <summary>Physical offset of the type inside the given variable in bytes and bits.</summary>
		public BitSize Offset;
	}

	#endregion
}
