using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region InterfaceDefinitions

	/// <summary>
	/// Meta service to browse the process context of a firmware. It cannot be used for ACF based processing.
	/// </summary>
	[RscService("Evlarel")]
	public interface IIoPortBrowserService
	{
		/// <summary>
		/// Unlike the other methods, this takes no domain flag.
		/// </summary>
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		IEnumerator<string> GetComponentNames();

		[RscMethod(2)]
		IEnumerator<PortBrowseResult> GetRoots([MaxStringSize(512)] string componentName, bool useBackgroundDomain);

		/// <summary>
		/// The handle comes from a PortBrowseResult of GetRoots or an earlier GetChildren call.
		/// </summary>
		[RscMethod(3)]
		IEnumerator<PortBrowseResult> GetChildren(IoBrowseHandle browseHandle, bool useBackgroundDomain);

		/// <summary>
		/// Check ResultCode before using PortInformation or BrowseHandle.
		/// </summary>
		[RscMethod(4)]
		PortQueryResult GetPort([MaxStringSize(512)] string portName, bool useBackgroundDomain);
	}

	#endregion //InterfaceDefinitions

}
