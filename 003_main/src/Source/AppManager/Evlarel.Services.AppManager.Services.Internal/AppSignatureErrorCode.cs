namespace Evlarel.Services.AppManager.Services.Internal
{

	#region AppSignatureErrorCode

	/// <summary>
	/// Signature Verification Error Code.
	/// </summary>
	public enum AppSignatureErrorCode : uint
	{
		/// <summary>
		/// No error.
		/// </summary>
		None,

		/// <summary>
		/// Generic input/output error.
		/// </summary>
		IoError,

		/// <summary>
		/// Invalid extensions count.
		/// </summary>
		InvalidExtensionsCount,

		/// <summary>
		/// Invalid app data length.
		/// </summary>
		InvalidAppDataLength,

		/// <summary>
		/// Invalid signature verification config.
		/// </summary>
		InvalidSignatureVerificationConfig,

		/// <summary>
		/// No signature available.
		/// </summary>
		NoSignatureAvailable,

		/// <summary>
		/// File path is empty.
		/// </summary>
		EmptyFilePath,

		/// <summary>
		/// Footer parse error, app data &lt; minimum footer size
		/// </summary>
		FooterParseErrorAppDataTooSmall = 10,

		/// <summary>
		/// No footer available.
		/// </summary>
		NoFooterAvailable = 11,

		/// <summary>
		/// First Extension is not hash extension.
		/// </summary>
		FirstExtensionIsNotHashExtension = 12,

		/// <summary>
		/// Last signature is not signature.
		/// </summary>
		LastSignatureIsNotSignature = 13,

		/// <summary>
		/// Invalid hash extension content size
		/// </summary>
		InvalidHashExtensionContentSize = 14,

		/// <summary>
		/// Invalid signatures combination
		/// </summary>
		InvalidSignaturesCombination = 15,

		/// <summary>
		/// Extension type parse failure insufficient data.
		/// </summary>
		ExtensionTypeParseFailureInsufficientData = 16,

		/// <summary>
		/// Extension size parse failure insufficient data.
		/// </summary>
		ExtensionSizeParseFailureInsufficientData = 17,

		/// <summary>
		/// Extension parse failure insufficient data.
		/// </summary>
		ExtensionParseFailureInsufficientData = 18,

		/// <summary>
		/// Invalid signature type.
		/// </summary>
		InvalidSignatureType = 19,

		/// <summary>
		/// Extension parse failure unknown content or data block before footer not equal zero
		/// </summary>
		UnknownContentBetweenExtensionsAndFooter = 20,

		/// <summary>
		/// Invalid or missing mandatory signature
		/// </summary>
		InvalidOrMissingMandatorySignature = 30,

		/// <summary>
		/// Mandatory Signature item not found.
		/// </summary>
		MandatorySignatureItemNotFound = 31,

		/// <summary>
		/// Mandatory Signature Item Invalid.
		/// </summary>
		MandatorySignatureItemInvalid = 32,

		/// <summary>
		/// AppData integrity check failed.
		/// </summary>
		AppDataIntegrityCheckFailed = 40
	}

	#endregion
}
