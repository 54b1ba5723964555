/*
 * Defines an RSC service for browsing I/O-exchange type metadata: callers list component names,
 * list the types of one component, then query a type, its children or one named child. Every query
 * except GetComponentNames takes the useBackgroundDomain flag.
 */
using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region InterfaceDefinitions

	/// <summary>
	/// Interface to enable processing meta information of the Process Interface
	/// </summary>
	[RscService("Evlarel")]
	public interface IIoTypeBrowserService
	{
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		IEnumerator<string> GetComponentNames();

		/// <summary>
		/// Each result's TypeIdentifier can be passed back to GetType, GetChildren or GetChild.
		/// </summary>
		[RscMethod(2)]
		IEnumerator<IoTypeInfo> GetTypes([MaxStringSize(512)] string componentName, bool useBackgroundDomain);

		[RscMethod(3)]
		IoTypeInfo GetType(IoTypeIdentifier ioTypeIdentifier, bool useBackgroundDomain);

		[RscMethod(4)]
		IEnumerator<IoChildTypeInfo> GetChildren(IoTypeIdentifier ioTypeIdentifier, bool useBackgroundDomain);

		/// <summary>
		/// Looks up a single child of the type by its name, unlike GetChildren, which returns all
		/// of them.
		/// </summary>
		[RscMethod(5)]
		IoChildTypeInfo GetChild(IoTypeIdentifier ioTypeIdentifier, [MaxStringSize(512)] string name, bool useBackgroundDomain);

	}

	#endregion //InterfaceDefinitions

}
