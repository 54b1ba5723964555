using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region IoTypeInfo

	/// <summary>Used by xios meta service to provide information about the type of an I/O-Exchange type.</summary>
	public struct IoTypeInfo
	{
		/// <summary>TypeIdentifier as defined in IoTypeIdentifier.</summary>
		public IoTypeIdentifier TypeIdentifier;

		/// <summary>Type of this type, see enum DataType.</summary>
		public DataType TypeDataType;

		/// <summary>Size of referenced type in bytes and bits.</summary>
		public BitSize Size;
	}

	#endregion
}
