using System;
using System.ComponentModel;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate index of method in a RSC service
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RscMethodAttribute : Attribute
	{
		public RscMethodAttribute(short index)
		{
			Index = index;
		}
		
		/// <summary>
		/// Stored as given; duplicate or negative indexes are not rejected here.
		/// </summary>
		public short Index { get; }
	}
}
