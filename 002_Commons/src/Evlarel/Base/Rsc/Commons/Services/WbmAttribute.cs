using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate if a class or interface is expected as wbm data source
	/// </summary>
	[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Interface)]
	public sealed class WbmAttribute : Attribute
	{
		/// <summary>
		/// Marker only; usable on structs and interfaces, once per type.
		/// </summary>
		public WbmAttribute()
		{

		}
	}
}
