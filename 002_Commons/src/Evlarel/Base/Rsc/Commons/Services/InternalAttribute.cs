using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate if interface must only be used as simple client-server interface
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Assembly)]
	public sealed class InternalAttribute : Attribute
	{
		/// <summary>
		/// Marker only; may also be applied to a whole assembly.
		/// </summary>
		public InternalAttribute()
		{
		}
	}
}
