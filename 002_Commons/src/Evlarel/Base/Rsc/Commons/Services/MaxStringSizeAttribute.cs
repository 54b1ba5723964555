using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to set size of a string
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class MaxStringSizeAttribute : Attribute
	{
		/// <summary>
		/// Stored unchecked; as a maximum, it bounds the length rather than fixing it.
		/// </summary>
		public int Size { get; }

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="size">Max length of string</param>
		public MaxStringSizeAttribute(int size)
		{
			Size = size;
		}
	}
}
