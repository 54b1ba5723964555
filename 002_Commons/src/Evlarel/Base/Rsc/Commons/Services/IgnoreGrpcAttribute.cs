using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate code that shall not be used during gRPC code generation
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
	public sealed class IgnoreGrpcAttribute : Attribute
	{
		/// <summary>
		/// Marker only; same targets as IgnoreAttribute, but scoped to gRPC code generation.
		/// </summary>
		public IgnoreGrpcAttribute()
		{

		}
	}
}
