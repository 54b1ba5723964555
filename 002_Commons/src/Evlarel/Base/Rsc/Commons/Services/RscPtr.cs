using System;

namespace Evlarel.Base.Rsc.Commons.Services
{
	/// <summary>
	/// Pointer of a service or an a value on the target site
	/// </summary>
	public sealed class RscPtr
	{
			/// <summary>
			/// Leaves Ptr null; such instances equal each other and hash to zero.
			/// </summary>
			public RscPtr()
			{
			}
			
			public RscPtr(object ptr)
			{
				if (!(ptr is uint) && !(ptr is ulong)) throw new ArgumentException($@"Pointer type {ptr.GetType()} not supported");
				value = ptr;
			}

			private readonly object value;
			public object Ptr => value;

			public override bool Equals(object obj)
			{
				if (!(obj is null) && GetType() == obj.GetType())
				{
					RscPtr otherPtr = (RscPtr)obj;
					// Compares by value; a uint 5 never equals a ulong 5.
					return Equals(Ptr, otherPtr.Ptr);
				}
				return false;
			}

			public override int GetHashCode()
			{
				return Ptr?.GetHashCode() ?? 0;
			}
	}
}
