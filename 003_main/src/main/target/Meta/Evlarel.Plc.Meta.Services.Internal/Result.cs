namespace Evlarel.Plc.Meta.Services.Internal
{

	#region Result

	/// <summary>Result code of a port query.</summary>
	public enum Result : uint
	{
		/// <summary>No result yet.</summary>
		None,

		/// <summary>The query succeeded.</summary>
		Success,

		/// <summary>The port was not found.</summary>
		NotFound,

		/// <summary>An error occurred.</summary>
		Error
	};

	#endregion
}
