using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region IoTypeIdentifier

	/// <summary>
	/// Full qualifier including typename for an I/O-type
	/// </summary>
	public struct IoTypeIdentifier
	{
		/// <summary>Namespace of type, e.g. PCWE</summary>
		[MaxStringSize(256)]
		public string NameSpace;

		/// <summary>Name of type, e.g. IopetBOOL</summary>
		[MaxStringSize(1024)]
		public string TypeName;
	}

	#endregion
}
