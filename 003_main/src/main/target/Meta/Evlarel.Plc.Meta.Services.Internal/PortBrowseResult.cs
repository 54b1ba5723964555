namespace Evlarel.Plc.Meta.Services.Internal
{

	#region PortBrowseResult

	/// <summary>Result of GetRoots and GetChildren. PortInformation contains when scalar IO-port type.</summary>
	public struct PortBrowseResult
	{
		/// <summary>Port information for scalar ports</summary>
		public IoPortInformation PortInformation;

		/// <summary>Browsehandle to continue browsing</summary>
		public IoBrowseHandle BrowseHandle;
	}

	#endregion
}
