using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate process service
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class RscProcessServiceAttribute : Attribute
	{
		/// <summary>
		/// Marker only; set on interfaces, at most once per interface.
		/// </summary>
		public RscProcessServiceAttribute()
		{
		}
	}
}
