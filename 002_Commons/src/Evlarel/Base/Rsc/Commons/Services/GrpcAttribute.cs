using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate if an gRPC service is required
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class GrpcAttribute : Attribute
	{
		/// <summary>
		/// Carries no data; only its presence on an interface counts.
		/// </summary>
		public GrpcAttribute()
		{
		}
	}
}
