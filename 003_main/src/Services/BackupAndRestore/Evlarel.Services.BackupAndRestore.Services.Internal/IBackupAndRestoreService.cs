using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	/// <summary>
	/// RSC interface used to produce a backup check a backup and restore a backup
	/// </summary>
	[RscService("Evlarel")]
	[Wbm]
	public interface IBackupAndRestoreService
	{
		/// <summary>
		/// Get method which delivers the current state
		/// </summary>
		/// <returns>the current state of the object</returns>
		[RscMethod(1)]
		BackupAndRestoreState GetState();

		/// <summary>
		/// List method available options for backup
		/// </summary>
		/// <returns>the available option</returns>
		[RscMethod(2)]
		[return: MaxStringSize(64)]
		[return: Enumeration]
		string[] ListBackupOptions();

		/// <summary>
		/// List method available options for restore
		/// </summary>
		/// <returns>the available option</returns>
		[RscMethod(3)]
		[return: MaxStringSize(64)]
		[return: Enumeration]
		string[] ListRestoreOptions();

		/// <summary>
		/// Method to create a list of the backups created on the device
		/// </summary>
		/// <returns>a list of backups</returns>
		[RscMethod(4)]
		[return: Enumeration]
		Backup[] ListBackups();

		/// <summary>
		/// Method for backup request to create a backup
		/// </summary>
		/// <param name="name">Name of the backup. For non-WBM requests (remote Rsc) the argument has to be ignored</param>
		/// <param name="password">Password used for backup generation. If the string empty no password will be used</param>
		/// <param name="options">List of defined options like SystemSettings or UserFirmware</param>
		/// <returns>the status of the backup request</returns>
		[RscMethod(5)]
		StatusCode CreateBackup([MaxStringSize(64)] string name, [MaxStringSize(128)] string password, [MaxStringSize(64)] [Enumeration] string[] options);

		/// <summary>
		/// Method for restore request
		/// </summary>
		/// <param name="filename">Path and filename of the backup or backup name on WBM</param>
		/// <param name="password">Password for verification of the backup. If the string empty no password will be used</param>
		/// <param name="options">List of defined options like SystemSettings or UserFirmware</param>
		/// <returns>the status of the restore request</returns>
		[RscMethod(6)]
		StatusCode RestoreBackup([MaxStringSize(512)] string filename, [MaxStringSize(128)] string password, [MaxStringSize(64)] [Enumeration] string[] options);

		/// <summary>
		/// Method to delete backup based on name
		/// </summary>
		/// <param name="filename">Name of backup</param>
		/// <returns>TRUE if backup is successfully deleted</returns>
		[RscMethod(7)]
		bool DeleteBackup([MaxStringSize(512)] string filename);

		/// <summary>
		/// Method to check if backup is from same device or not
		/// </summary>
		/// <param name="name">filename of backup</param>
		/// <returns>the status of the check</returns>
		[RscMethod(8)]
		StatusCode IsFromSameDevice([MaxStringSize(512)] string name);

		/// <summary>
		/// Method to check if the backup will need a reboot of the device
		/// </summary>
		/// <param name="options">Options which are selected for backup</param>
		/// <returns>true if backup wants to trigger a reboot of the device else false</returns>
		[RscMethod(9)]
		bool IsRebootRequired([MaxStringSize(64)] [Enumeration] string[] options);

		/// <summary>
		/// Method to check if restoring the backup will need to stop the device
		/// </summary>
		/// <param name="operation">Operation the device may want to do directly after the restore operation</param>
		/// <param name="options">Options which are selected for restore</param>
		/// <returns>true if the restore wants to stop the device else false</returns>
		[RscMethod(10)]
		bool IsStopRequired(Operation operation, [MaxStringSize(64)] [Enumeration] string[] options);

		/// <summary>
		/// Method to add a file to the list of available backups. Can be used if one same device does a backup but
		/// cannot add it alone to the backup list
		/// </summary>
		/// <param name="filename">Path to the file on the device</param>
		/// <param name="backup">Backup</param>
		/// <returns>the status of the request</returns>
		[RscMethod(11)]
		StatusCode AddBackup([MaxStringSize(512)] string filename, out Backup backup);

		/// <summary>
		/// Method to check if backup may include items of same device
		/// </summary>
		/// <param name="options">Previously selected options</param>
		/// <returns>TRUE items of same device may be included else FALSE</returns>
		[RscMethod(12)]
		bool MayIncludeSameDeviceItems([MaxStringSize(64)] [Enumeration] string[] options);

		/// <summary>
		/// Method get the last executed operation result.
		/// </summary>
		/// <returns>A given report os the last operation</returns>
		[RscMethod(13)]
		Report GetLastReport();
	}

}
