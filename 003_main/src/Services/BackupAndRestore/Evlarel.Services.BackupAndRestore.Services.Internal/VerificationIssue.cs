namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	#region VerificationIssue

	/// <summary>
	/// Issue detected while verifying a backup
	/// </summary>
	public enum VerificationIssue
	{
		/// <summary>
		/// No issue detected
		/// </summary>
		None,

		/// <summary>
		/// Backup file is damaged or unreadable
		/// </summary>
		Corrupted,

		/// <summary>
		/// Backup was created on another device model
		/// </summary>
		DeviceMismatch,

		/// <summary>
		/// Backup was created with another firmware version
		/// </summary>
		FirmwareMismatch
	}

	#endregion
}
