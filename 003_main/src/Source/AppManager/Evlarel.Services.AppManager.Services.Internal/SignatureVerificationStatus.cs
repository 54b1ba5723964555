namespace Evlarel.Services.AppManager.Services.Internal
{

	#region SignatureVerificationStatus

	/// <summary>
	/// Application Signature Verification Status.
	/// </summary>
	public enum SignatureVerificationStatus : uint
	{
		/// <summary>
		/// No verification result available even after verification.
		/// </summary>
		None,

		/// <summary>
		/// Valid signature.
		/// </summary>
		Valid,

		/// <summary>
		/// Signature validation details can be found in error message and error code.
		/// </summary>
		Invalid,

		/// <summary>
		/// Signature not found.
		/// </summary>
		SignatureNotAvailable
	}

	#endregion
}
