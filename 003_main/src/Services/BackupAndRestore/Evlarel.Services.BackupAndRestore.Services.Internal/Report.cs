using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Services.BackupAndRestore.Services.Internal
{

	#region Report

	/// <summary>
	/// Report in form of a struct which holds the result of the last operation. A last operation may be Backup/Restore
	/// Restore/Rollback or Rollback/Restore
	/// </summary>
	[Wbm]
	public struct Report
	{
		/// <summary>
		/// Defines the executed operation in the operation chain (multiple entries are possible when restore and rollback are executed after each other)
		/// </summary>
		public Operation operation;

		/// <summary>
		/// Last operation result
		/// </summary>
		public StatusCode lastOperationResult;

		/// <summary>
		/// Additional information string contains mused computer readable information for further analysis
		/// </summary>
		[MaxStringSize(0)]
		public string additionalInformation;
	}

	#endregion
}
