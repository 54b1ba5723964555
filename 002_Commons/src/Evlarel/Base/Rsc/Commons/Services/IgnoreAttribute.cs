using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate which type shall be ignored during code generation
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
	public sealed class IgnoreAttribute : Attribute
	{
		/// <summary>
		/// Marker only; valid on classes, structs, enums and interfaces, once each.
		/// </summary>
		public IgnoreAttribute()
		{

		}
	}
}
