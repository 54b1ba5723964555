using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Meta.Services.Internal
{

	#region CustomAttribute

	/// <summary>Stores information of a custom attribute. Either Name or value could be empty, if it is not available. Values are always converted to a string including array exceptionally.</summary>
	public struct CustomAttribute
	{
		/// <summary>Empty string when no custom attribute Name is available.</summary>
		[MaxStringSize(256)]
		public string Name;

		/// <summary>Value of custom attribute, empty string if value is not available</summary>
		[MaxStringSize(256)]
		public object Value;
	}

	#endregion
}
