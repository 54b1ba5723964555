namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	#region Operation

	/// <summary>
	/// RSC method used to produce a backup check a backup and restore a backup
	/// </summary>
	public enum Operation : short
	{
		/// <summary>
		/// Operation is not set
		/// </summary>
		Unset,

		/// <summary>
		/// Backup operation was executed
		/// </summary>
		Backup,

		/// <summary>
		/// Restore operation was executed
		/// </summary>
		Restore
	}

	#endregion
}
