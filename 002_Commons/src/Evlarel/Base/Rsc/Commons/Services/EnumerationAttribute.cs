using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate that the type is an enumeration
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class EnumerationAttribute : Attribute
	{
		/// <summary>
		/// Ctor
		/// </summary>
		public EnumerationAttribute()
		{

		}
	}
}
