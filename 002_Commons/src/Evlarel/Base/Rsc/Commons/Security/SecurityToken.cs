/*
 * Holds a security token as a boxed uint, type-checked on construction, for use as a four-byte
 * remoting header value.
 */
using System;
using System.ComponentModel;

namespace Evlarel.Base.Rsc.Commons.Security
{
	public struct SecurityToken
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public object Value;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public SecurityToken(object value)
		{
			if (value.GetType() != typeof(uint))
			{
				throw new ArgumentException("Type of security token is not not 'uint'.");
			}
			Value = value;
		}

		/// <summary>
		/// False only for default(SecurityToken); the constructor cannot store null.
		/// </summary>
		public bool HasValue => Value != null;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public uint GetRemotingHeaderValue() => (uint)Value;

		public const int RemotingHeaderSize = 4;

	}
}
