using Evlarel.Base.Rsc.Commons.Services;
using System;

namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	#region Backup

	/// <summary>
	/// Backup result
	/// </summary>
	[Wbm]
	public struct Backup
	{
		/// <summary>
		/// Label of the backup
		/// </summary>
		[MaxStringSize(64)]
		public string Name;

		/// <summary>
		/// Path and filename of the backup
		/// </summary>
		[MaxStringSize(512)]
		public string Filename;

		/// <summary>
		/// Manufacturer of the device being backuped
		/// </summary>
		[MaxStringSize(512)]
		public string Manufacturer;

		/// <summary>
		/// Firmware version of the device being backuped
		/// </summary>
		[MaxStringSize(512)]
		public string TargetFirmwareRevision;

		/// <summary>
		/// Release date of the firmware which is being backuped
		/// </summary>
		public DateTime ReleaseDate;

		/// <summary>
		/// Model of the device
		/// </summary>
		[MaxStringSize(512)]
		public string Model;

		/// <summary>
		/// Indicates if some issue was detected during verification
		/// </summary>
		public VerificationIssue Issue;
	}

	#endregion
}
