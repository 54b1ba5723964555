/*
 * Failed CADLive command carrying the protocol's error code, with a derived status.
 */
#nullable enable
// A failed CADLive command, carrying the protocol's stable string code.
namespace dalnebex.Connect.Protocols.CadLive;

internal sealed class CadLiveException : Exception
{
	public string Code { get; }
	/// <summary>
	/// Parse and runtime codes serve as their own status; any unlisted code maps to the general
	/// error status.
	/// </summary>
	public string Status => Code switch
	{
		CadLiveMap.ErrorNotAuthorized => CadLiveMap.StatusConfigurationError,
		CadLiveMap.ErrorTimeout => CadLiveMap.StatusTimeout,
		CadLiveMap.ErrorUnavailable => CadLiveMap.StatusStopped,
		CadLiveMap.ErrorTooLarge => CadLiveMap.StatusProtocolError,
		CadLiveMap.ErrorParse => Code,
		CadLiveMap.ErrorRuntime => Code,
		_ => CadLiveMap.StatusError,
	};
	public CadLiveException(string code, string detail) : base(detail) => Code = code;
}
