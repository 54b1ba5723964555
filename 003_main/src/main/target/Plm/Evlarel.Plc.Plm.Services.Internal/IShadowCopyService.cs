using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Plc.Plm.Services.Internal
{

	/// <summary>
	/// CreateShadowCopy needs only the library itself and returns the shadow copy directory, at
	/// most 512 chars. DeleteShadowCopy returns void, so the caller gets no sign of success or
	/// failure.
	/// </summary>
	[RscService("Evlarel")]
	public interface IShadowCopyService
	{
		/// <summary>
		/// Creates a shadow copy of given library and the library dependencies.
		/// Only the shadow copy of the library itself needs to be provided explicitly,
		/// the shadow copies of the dependencies will be created automatically
		/// </summary>
		/// <param name="libraryPath"> The path of a library: lib&lt;library name&gt;.so</param>
		/// <param name="dependencyPaths"> Each element expects a list of paths with wildcard amendments to define the library dependencies.
		/// </param>
		/// <returns>The shadow copy directory for the provided library definition </returns>
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		string CreateShadowCopy([MaxStringSize(512)] string libraryPath, [MaxStringSize(512)] string[] dependencyPaths);

		/// <summary>
		/// Deletes the shadow copy of a given library (and all its dependencies)
		/// </summary>
		/// <param name="libraryPath"> The path to the library: should look like this: "/Evlarel/Plc/Domain/lib*.so"</param>
		[RscMethod(2)]
		void DeleteShadowCopy([MaxStringSize(512)] string libraryPath);
	}

}
