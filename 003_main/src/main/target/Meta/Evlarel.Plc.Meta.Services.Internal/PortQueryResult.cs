using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region PortQueryResult

	/// <summary>
	/// Result of GetPort
	/// </summary>
	public struct PortQueryResult
	{
		/// <summary>Result code of the query providing additional information on success or error.</summary>
		public Result ResultCode;

		/// <summary>Port information for scalar ports</summary>
		public IoPortInformation PortInformation;

		/// <summary>Browsehandle to continue browsing</summary>
		public IoBrowseHandle BrowseHandle;
	}

	#endregion
}
