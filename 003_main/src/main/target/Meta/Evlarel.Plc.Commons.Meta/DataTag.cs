namespace Evlarel.Plc.Commons.Meta
{

	#region DataTag

	/// <summary>Handle of a data instance, used to continue browsing.</summary>
	public struct DataTag
	{
		/// <summary>Id of the instance.</summary>
		public ulong Handle;
	}

	#endregion
}
