using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region CompareResultInfo

	/// <summary>Used by ITypeCompareService to provide information of a type comparison.</summary>
	public struct CompareResultInfo
	{
		/// <summary>Value of type CompareResult.</summary>
		public CompareResult Result;

		/// <summary>Possible content of message: when Result is Error, this field contains the error message. When compatible, contains a hint, what could/should be changed; when incompatible, contains information like end-of-list for ports indices and the part of the type which must be extended. Mostly the information is only a indication which lead to a better understanding of the types, but not a complete list of all differences.</summary>
		[MaxStringSize(2048)]
		public string Message;
	}

	#endregion
}
