using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region InterfaceDefinitions

	/// <summary>
	/// Since this is an internal interface mapping near to what is available on the protocol buffers level,it was tried to avoid any unnecessary logic implementations. 
	/// However, TypeInfo contains TypeIdentifiers instead of what is internally used: generated strings. Since namespaces are type names are mapped to dynamic buffers, the internal interface can be speed up. The downside is, that ordering of fields is usually different compared to the other meta interfaces.
	/// </summary>
	[RscService("Evlarel")]
	public interface ITypeBrowserService
	{
		/// <summary>
		/// Same calls as the non-internal ITypeBrowserService, each with an added flag that selects
		/// the background domain.
		/// </summary>
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		IEnumerator<string> GetNamespaces(bool useBackgroundDomain);

		/// <summary>
		/// Named with an underscore because namespace is a C# keyword.
		/// </summary>
		[RscMethod(2)]
		IEnumerator<TypeInfo> GetTypes([MaxStringSize(512)] string _namespace, bool useBackgroundDomain);

		[RscMethod(3)]
		IEnumerator<ChildTypeInfo> GetChilds(TypeIdentifier type, bool useBackgroundDomain);

		[RscMethod(4)]
		TypeInfo GetTypeInfo(TypeIdentifier type, bool useBackgroundDomain);

		[RscMethod(5)]
		ChildTypeInfo GetChildInfo(TypeIdentifier type, [MaxStringSize(512)] string childName, bool useBackgroundDomain);

		/// <summary>
		/// Returns ChildTypeInfo, not TypeInfo, despite the name; the two combine flags are passed
		/// as given, and this call has no non-internal counterpart.
		/// </summary>
		[RscMethod(6)]
		ChildTypeInfo GetTypeInfoForVariable([MaxStringSize(512)] string variableName, bool combineStandardAttributes, bool combineCustomAttributes, bool useBackgroundDomain);
	}

	#endregion //InterfaceDefinitions

}
