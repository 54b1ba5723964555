using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Commons.Meta
{

	#region TypeInfo

	/// <summary>Information about a type.</summary>
	public struct TypeInfo
	{
		/// <summary>Identifier of the type.</summary>
		public TypeIdentifier TypeIdentifier;

		/// <summary>Kind of the type, see enum DataType.</summary>
		public DataType TypeDataType;

		/// <summary>Size of the type in bytes.</summary>
		public uint Size;
	}

	#endregion
}
