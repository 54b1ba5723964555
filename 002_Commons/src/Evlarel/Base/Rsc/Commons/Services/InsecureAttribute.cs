using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate if insecure variant of interface is required
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class InsecureAttribute : Attribute
	{
		/// <summary>
		/// Marker without data; only its presence on an interface matters.
		/// </summary>
		public InsecureAttribute()
		{
		}
	}
}
