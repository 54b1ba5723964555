using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate component service
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class RscComponentServiceAttribute : Attribute
	{
		/// <summary>
		/// Marker only; applies to interfaces and carries no settings.
		/// </summary>
		public RscComponentServiceAttribute()
		{

		}
	}
}
