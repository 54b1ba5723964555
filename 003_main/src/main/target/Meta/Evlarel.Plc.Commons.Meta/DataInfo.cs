using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Commons.Meta
{

	#region DataInfo

	/// <summary>Information about a data instance (variable).</summary>
	public struct DataInfo
	{
		/// <summary>Handle of the instance.</summary>
		public DataTag Tag;

		/// <summary>Name of the instance.</summary>
		[MaxStringSize(512)]
		public string Name;

		/// <summary>Type of the instance.</summary>
		public TypeIdentifier TypeIdentifier;

		/// <summary>Kind of the instance type, see enum DataType.</summary>
		public DataType DataType;
	}

	#endregion
}
