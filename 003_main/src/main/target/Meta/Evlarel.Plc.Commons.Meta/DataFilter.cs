using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Meta.Commons;

namespace Evlarel.Plc.Commons.Meta
{

	#region DataFilter

	/// <summary>Filter to find data instances.</summary>
	public struct DataFilter
	{
		/// <summary>Pattern the instance path has to match, empty for all.</summary>
		[MaxStringSize(512)]
		public string NamePattern;

		/// <summary>Standard attributes an instance must have, None for all.</summary>
		public StandardAttribute StandardAttributes;
	}

	#endregion
}
