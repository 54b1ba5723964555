using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal
{
	#region InterfaceDefinitions

	/// <summary>
	/// Since this is an internal interface mapping near to what is available on the protocol buffers level,
	/// it was tried to avoid any unnecessary logic implementations.
	/// However, DataInfo contains DataTags instead of what is internally used: generated strings.
	/// Since names and type names are mapped to dynamic buffers, the internal interface can be speed up.
	/// The downside is, that ordering of fields is usually different compared to the other meta interfaces.
	/// </summary>
	[RscService("Evlarel")]
	public interface IDataBrowserService
	{
		/// <summary>
		/// Same calls as the non-internal IDataBrowserService, each with an added flag that selects
		/// the background domain instead of the current one.
		/// </summary>
		[RscMethod(1)]
		IEnumerator<DataInfo> GetRoots(bool useBackgroundDomain);

		/// <summary>
		/// Pass the DataTag taken from a DataInfo returned by GetRoots or an earlier GetChilds
		/// call.
		/// </summary>
		[RscMethod(2)]
		IEnumerator<DataInfo> GetChilds(DataTag parentTag, bool useBackgroundDomain);

		[RscMethod(3)]
		DataInfo GetDataInfo([MaxStringSize(512)] string variableName, bool useBackgroundDomain);

		[RscMethod(4)]
		TypeInfo GetTypeInfo([MaxStringSize(512)] string variableName, bool useBackgroundDomain);

		[RscMethod(5)]
		IEnumerator<DataInfo> Find(DataFilter filter, bool useBackgroundDomain);

		/// <summary>
		/// Capacity counts the terminating char, so a 10-char string gives 11; being ushort, it
		/// tops out at 65535.
		/// </summary>
		[RscMethod(6)]
		ushort GetStringCapacity([MaxStringSize(512)] string variableName, bool useBackgroundDomain);
	}


	#endregion //InterfaceDefinitions

}
