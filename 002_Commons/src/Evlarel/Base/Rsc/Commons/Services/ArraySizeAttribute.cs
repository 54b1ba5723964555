using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to set size of an array
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class ArraySizeAttribute : Attribute
	{
		/// <summary>
		/// Stored as given; no range check, so zero or negative values pass through unchanged.
		/// </summary>
		public int Size { get; }

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="size">Array size</param>
		public ArraySizeAttribute(int size)
		{
			Size = size;
		}
	}
}
