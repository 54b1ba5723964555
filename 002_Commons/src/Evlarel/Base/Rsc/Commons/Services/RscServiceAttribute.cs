/*
 * Marks an interface as an RSC service and records its provider name, defaulting to "Evlarel" and
 * settable after construction.
 */
using System;
using System.ComponentModel;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Attribute to indicate RSC service
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Interface)]
	public class RscServiceAttribute : Attribute
	{
		public RscServiceAttribute(string provider = "Evlarel")
		{
			Provider = provider;
		}

		public string Provider { get; set; }
	}
}
