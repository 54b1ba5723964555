using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Retain.Services.Internal
{

	/// <summary>
	/// A false result means the retain memory was not reset.
	/// </summary>
	[RscService("Evlarel")]
	public interface IRetainControlService
	{
		/// <summary>
		/// Resets the retain memory to its initial value. This is typically performed
		/// implicitly at target start when a cold-start is done, or when an application
		/// gets initialized without retain memory.
		/// </summary>
		/// <returns>Returns true if the retain memory was reset.</returns>
		[RscMethod(1)]
		bool ResetRetainMemory();
	}

}
