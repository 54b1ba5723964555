namespace Evlarel.Plc.Meta.Services.Internal
{

	#region BitSize

	/// <summary>Structure to store a bit size information.</summary>
	public struct BitSize
	{
		/// <summary>Size in bytes, range 0 - 268435455</summary>
		public uint Bytes;

		/// <summary>Size in bits, range 0-7</summary>
		public uint Bits;
	}

	#endregion
}
