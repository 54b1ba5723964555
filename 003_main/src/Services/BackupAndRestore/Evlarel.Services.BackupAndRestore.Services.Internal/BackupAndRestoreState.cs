namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	#region BackupAndRestoreState

	/// <summary>
	/// RSC method used to produce a backup check a backup and restore a backup
	/// </summary>
	public enum BackupAndRestoreState
	{
		/// <summary>
		/// None is used when no operation has been executed
		/// </summary>
		None,

		/// <summary>
		/// If no backup or restore operation is in progress it is idle
		/// </summary>
		Idle,

		/// <summary>
		/// BackupInProgress while a backup operation is running
		/// </summary>
		BackupInProgress,

		/// <summary>
		/// RestoreInProgress is used while a restore operation is running
		/// </summary>
		RestoreInProgress
	}

	#endregion
}
