using System;

namespace Evlarel.Base.Rsc.Commons.Services.Internal
{
	/// <summary>
	/// Attribute to extend a service by alternatives.
	/// Types that inherit from this service doesn't inherit from the alternative service.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface, AllowMultiple = true)]
	public sealed class AlternativeServiceTypeNameAttribute : System.Attribute
	{
		/// <summary>
		/// An empty provider name, not null, marks the one-argument form.
		/// </summary>
		public AlternativeServiceTypeNameAttribute(string fullName)
		{
			FullName = fullName;
			ServiceProvidername = string.Empty;
		}

		public AlternativeServiceTypeNameAttribute(string fullName, string serviceProvidername)
		{
			FullName = fullName;
			ServiceProvidername = serviceProvidername;
		}

		/// <summary>
		/// Several attributes may sit on one interface, each naming one alternative.
		/// </summary>
		public string FullName { get; private set; }
		public string ServiceProvidername { get; private set; }
	}
}
