namespace Evlarel.Plc.Meta.Services.Internal
{

	#region ArrayDimension

	/// <summary>Structure of an array dimension.</summary>
	public struct ArrayDimension
	{
		/// <summary>Number of array elements.</summary>
		public uint Count;

		/// <summary>Offset of the first array element.</summary>
		public int Offset;
	}

	#endregion
}
