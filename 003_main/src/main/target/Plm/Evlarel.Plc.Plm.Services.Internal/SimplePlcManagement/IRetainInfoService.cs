using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Retain.Services.Internal
{

	/// <summary>
	/// Both sizes come back as out parameters; the call returns nothing.
	/// </summary>
	[RscService("Evlarel")]
	public interface IRetainInfoService
	{
		/// <summary>
		/// Returns the currently used (size of retain variables) and maximum size of the retain area.
		/// </summary>
		[RscMethod(1)]
		void GetRetainMemoryUsage(out uint usedSize, out uint maxSize);
	}

}
