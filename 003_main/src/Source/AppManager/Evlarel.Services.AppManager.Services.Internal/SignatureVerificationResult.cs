using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Services.AppManager.Services.Internal
{

	#region SignatureVerificationResult

	/// <summary>
	/// Signature Verification Result Structure.
	/// </summary>
	[Wbm]
	public struct SignatureVerificationResult
	{
		/// <summary>
		/// Verification Status.
		/// </summary>
		public SignatureVerificationStatus VerificationStatus;
		/// <summary>
		/// Verification Error code string.
		/// </summary>
		[MaxStringSize(256)]
		public string VerificationErrorCodeStr;
		/// <summary>
		/// Verification Error message.
		/// </summary>
		[MaxStringSize(256)]
		public string VerificationErrorMessage;
	}

	#endregion
}
