using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region CompareResult

	/// <summary>Describes the compatibility level, see CompareIoTypes and CompareTypesOfVariables.</summary>
	public enum CompareResult : uint
	{
		/// <summary>Meta information is not investigated and thus there is no meaningful result yet available.</summary>
		None,

		/// <summary>The types are binary compatible w.r.t. to wrap-around and do share the same size, offset and array size.</summary>
		BinaryCompatible,

		/// <summary>The types are compatible.</summary>
		Compatible,

		/// <summary>The types are incompatible.</summary>
		Incompatible,

		/// <summary>An error occurred. See message of CompareResultInfo for details.</summary>
		Error
	};

	#endregion
}
