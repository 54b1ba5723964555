namespace Evlarel.Services.AppManager.Services.Internal
{

	#region AppManagerServiceError

	/// <summary>
	/// Result of an app manager config service call.
	/// </summary>
	public enum AppManagerServiceError : uint
	{
		/// <summary>
		/// No error.
		/// </summary>
		None,

		/// <summary>
		/// Invalid argument.
		/// </summary>
		InvalidArgument,

		/// <summary>
		/// Application not found.
		/// </summary>
		AppNotFound,

		/// <summary>
		/// Configuration could not be read or written.
		/// </summary>
		ConfigAccessFailed
	}

	#endregion
}
