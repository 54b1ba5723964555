using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services
{

	/// <summary>
	/// Methods to browse type level.
	/// </summary>
	[RscService("Evlarel")]
	public interface ITypeBrowserService
	{
		/// <summary>
		/// Get all namespaces belonging to the given firmware domain.
		/// </summary>
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		IEnumerator<string> GetNamespaces();
	
		/// <summary>
		/// Get all types belonging to the given namespace and firmware domain.
		/// </summary>
		[RscMethod(2)]
		IEnumerator<TypeInfo> GetTypes([MaxStringSize(512)] string _namespace);
	
		/// <summary>
		/// Get all child types belonging to the given parent type and firmware domain.
		/// </summary>
		[RscMethod(3)]
		IEnumerator<ChildTypeInfo> GetChilds(TypeIdentifier type);
	
		/// <summary>
		/// Get type information for the given variable type.
		/// </summary>
		[RscMethod(4)]
		TypeInfo GetTypeInfo(TypeIdentifier type);
		
		/// <summary>
		/// Gets meta information for of a child for a given type and name
		/// </summary>
		[RscMethod(5)]
		ChildTypeInfo GetChildInfo(TypeIdentifier type, [MaxStringSize(512)] string childName);
	}
}
