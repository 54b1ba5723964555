using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Commons.Meta
{

	#region TypeIdentifier

	/// <summary>Full qualifier including typename of a type.</summary>
	public struct TypeIdentifier
	{
		/// <summary>Namespace of type</summary>
		[MaxStringSize(256)]
		public string NameSpace;

		/// <summary>Name of type</summary>
		[MaxStringSize(1024)]
		public string TypeName;
	}

	#endregion
}
