using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Services.AppManager.Services.Internal
{

	/// <summary>
	/// D-Bus interface implementation for Config APIs of appmanager. Provides APis to
	/// get and set the desired user signature verification level and for getting
	/// results of signature verification of the applications.
	/// </summary>
	[Wbm]
	[RscService("Evlarel")]
	public interface IAppManagerConfigService
	{
		/// <summary>
		/// Get the Application Signature Verification Configuration currently configured.
		/// </summary>
		/// <param name="signatureVerificationConfig">Configuration parameters for application signature verification</param>
		/// <returns>AppManagerServiceError</returns>
		[RscMethod(1)]
		AppManagerServiceError GetAppSignatureVerificationConfig(out AppSignatureVerificationConfig signatureVerificationConfig);

		/// <summary>
		/// Set the Application Signature Verification Configuration currently configured.
		/// </summary>
		/// <param name="signatureVerificationConfig">Configuration parameters for application signature verification</param>
		/// <returns>AppManagerServiceError</returns>
		[RscMethod(2)]
		AppManagerServiceError SetAppSignatureVerificationConfig(AppSignatureVerificationConfig signatureVerificationConfig);

		/// <summary>
		/// Get the Application Signature Verification Result of the latest signature verification.
		/// Returns none as verification result if no application with given id is found.
		/// </summary>
		/// <param name="appIdentifier">Identifier of the application (name)</param>
		/// <param name="signatureVerificationResult">Verification result</param>
		/// <returns>AppManagerServiceError</returns>
		[RscMethod(3)]
		AppManagerServiceError GetAppSignatureVerificationResult([MaxStringSize(256)] string appIdentifier, out SignatureVerificationResult signatureVerificationResult);

		/// <summary>
		/// Gets the Application Signature Verification Result of the latest signature verification
		/// for multiple apps. Returns none as verification result if no application with given id is found.
		/// </summary>
		/// <param name="appIdentifiers">Identifiers of the applications (names)</param>
		/// <param name="signatureVerificationResults">Verification results</param>
		/// <returns>AppManagerServiceError</returns>
		[RscMethod(4)]
		AppManagerServiceError GetAppsSignatureVerificationResult([MaxStringSize(256)] string[] appIdentifiers, out SignatureVerificationResult[] signatureVerificationResults);
	}

}
