using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to set name of a type during code generation from derived source
	/// </summary>
	[AttributeUsage(AttributeTargets.Field|AttributeTargets.Parameter|AttributeTargets.ReturnValue)]
	public sealed class CppTypeAttribute : Attribute
	{
		public CppTypeAttribute(string typeName)
		{
			TypeName = typeName;
		}
		
		/// <summary>
		/// Stored unchecked; a null or empty name is kept as given.
		/// </summary>
		public string TypeName { get; }
	}
}
