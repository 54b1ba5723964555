using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate which interface shall have IEC projections
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class IecAttribute : Attribute
	{
		/// <summary>
		/// Marker only; by default it may appear once per interface.
		/// </summary>
		public IecAttribute()
		{
		}
	}
}
