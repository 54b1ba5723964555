using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region InterfaceDefinitions

	/// <summary>
	/// Interface for comparing mixed type (meta- and io-types) of Process meta.
	/// This could be used for comparing the data types of libraries resp. apps 
	/// in order to find out where typing could not be done statically
	/// </summary>
	[RscService("Evlarel")]
	public interface ITypeCompareService
	{
		/// <summary>
		/// Read Result first; on Error the Message holds the error text, otherwise it holds only
		/// hints.
		/// </summary>
		[RscMethod(1)]
		CompareResultInfo CompareTypesOfVariables([MaxStringSize(512)] string variableA, [MaxStringSize(512)] string variableB, bool useBackgroundDomain);

		[RscMethod(2)]
		CompareResultInfo CompareIoTypes(IoTypeIdentifier typeA, IoTypeIdentifier typeB, bool useBackgroundDomain);

		[RscMethod(3)]
		CompareResultInfo CompareTypes(TypeIdentifier typeA, TypeIdentifier typeB, bool useBackgroundDomain);

		/// <summary>
		/// The order is fixed: the meta type comes first and the I/O type second.
		/// </summary>
		[RscMethod(4)]
		CompareResultInfo CompareMixedTypes(TypeIdentifier typeA, IoTypeIdentifier typeB, bool useBackgroundDomain);
	}


	#endregion //InterfaceDefinitions

}
