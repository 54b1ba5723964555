using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Services.AppManager.Services.Internal
{

	#region AppSignatureVerificationConfig

	/// <summary>
	/// Signature Verification Configuration Structure.
	/// </summary>
	[Wbm]
	public struct AppSignatureVerificationConfig
	{
		/// <summary>
		/// Allow only signed Application to run on a target.
		/// true: (Strict) Allow only signed applications to run on a target. This restricts running any unsigned apps.
		/// false: Do not allow signed applications to run on a target. This allows running unsigned apps
		/// </summary>
		public bool AllowOnlySignedApps;

		/// <summary>
		/// ReVerify Application signature at every start of the application. This might impact performance during app start time.
		/// true:  Once the app is verified, the verified result is stored to the disk so that the re-verification process could be skipped.
		///        If the app is verified again, then this parameter is not used.
		/// false: Once the app is verified, the verified result is stored to the disk so that the re-verification process could be skipped.
		///        If the app is verified again, then this parameter is used to determine whether to skip reverification based upon the verified result in the disk.
		/// </summary>
		public bool ReVerifySignatureAtAppStart;

		/// <summary>
		/// Mandate a Developer Signature during Application signature verification at plcnext store.
		/// Verification of Apps from other stores will not be impacted.
		/// true:  Check is always done for a Developer signature when the Application is verified for PLCnext STORE.
		///        (Strict) This restricts running any unsigned apps or apps without a Developer signature.
		/// false: Check is not done for a Developer signature :
		///        There might be still a check though if there is a PLCnext STORE signature if the PLCnextStoreSignatureMandatory is set.
		///        If there is no PLCnext STORE signature, then the result is always invalid or not available depending on params above.
		/// </summary>
		public bool PLCnextStoreDeveloperSignatureMandatory;

		/// <summary>
		/// Mandate a PLCnext STORE signature during Application signature verification.
		/// true:  Check is always done for a PLCnext STORE signature when the Application is verified. Check for developer signature would be done if PLCnextStoreDeveloper is true.
		///        (Strict) This restricts running any unsigned apps or apps without a plcnext store signature.
		/// false: Check is not done for a PLCnext STORE signature. If the app has a PLCnext STORE signature, PLCnext STORE signature check would happen which is based on PLCnextStoreDeveloperSignatureMandatory.
		///        If there is no PLCnext STORE signature, then the result is always invalid or not available depending on params above.
		/// </summary>
		public bool PLCnextStoreSignatureMandatory;

		/// <summary>
		/// Mandate an operator signature during Application signature verification
		/// true:  Check is always done for an operator signature when the Application is verified.
		///        (Strict) This restricts running any unsigned apps or apps without an operator signature.
		///        Check is also done for a PLCnext STORE signature. Check for developer signature would be done if PLCnextStoreDeveloper is true.
		///        Checks are informative without impacting the app status.
		/// false: Check is not done for an operator signature.
		///        If the app has an operator signature, operator signature check would happen but would be informative.It might have impact on application start status.
		///        Check is also done for a PLCnext STORE signature. Check for Developer signature would be done if PLCnextStoreDeveloper is true.
		///        Checks are informative without impacting the app status.
		/// </summary>
		public bool OperatorSignatureMandatory;

		/// <summary>
		/// Name of the operator truststore.
		/// </summary>
		[MaxStringSize(256)]
		public string OperatorTrustStoreName;
	}

	#endregion
}
