using System.Collections.Generic;

namespace dalnebex.Connect.Protocols.Pvi
{
	/// <summary>Type of a variable: data type, array shape and structure members.</summary>
	public sealed record PviTypeInfo(PviDataType Type, int ArrayLength, IReadOnlyList<(int Lower, int Upper)> ArrayDimensions, IReadOnlyList<PviMemberInfo> Members)
	{
		/// <summary>
		/// Length 1 with no listed dimensions counts as scalar, not array.
		/// </summary>
		public bool IsArray => ArrayDimensions.Count > 0 || ArrayLength > 1;
	}
}
