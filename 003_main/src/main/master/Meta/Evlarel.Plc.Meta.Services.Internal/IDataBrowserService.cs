using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services
{

	/// <summary>
	/// Methods to browse on data exchange level.
	/// </summary>
	[RscService("Evlarel")]
	public interface IDataBrowserService
	{
		/// <summary>
		/// Get all root instances belonging to modules 
		/// of the given firmware domain.
		/// </summary>
		[RscMethod(1)]
		IEnumerator<DataInfo> GetRoots();
	
		/// <summary>
		/// Get all child instances belonging to the given parent 
		/// instance and firmware domain.
		/// </summary>
		[RscMethod(2)]
		IEnumerator<DataInfo> GetChilds(DataTag parentTag);
	
		/// <summary>
		/// Get instance information for the variable 
		/// referenced by the given absolute instance path.
		/// </summary>
		[RscMethod(3)]
		DataInfo GetDataInfo([MaxStringSize(512)] string variableName);
	
		/// <summary>
		/// Get type information for the variable 
		/// referenced by the given absolute instance path.
		/// </summary>
		[RscMethod(4)]
		TypeInfo GetTypeInfo([MaxStringSize(512)] string variableName);
	
		/// <summary>
		/// Find data instances by using the given filter.
		/// </summary>
		[RscMethod(5)]
		IEnumerator<DataInfo> Find(DataFilter filter);
	
		/// <summary>
		/// Gets the C++ capacity of a string instance (number of chars in string + 1)
		/// referenced by the given absolute instance path.
		/// </summary>
		[RscMethod(6)]
		ushort GetStringCapacity([MaxStringSize(512)] string variableName);
	}

}
