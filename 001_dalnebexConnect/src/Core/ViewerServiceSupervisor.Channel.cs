namespace dalnebex.Connect.Core;

public sealed partial class ViewerServiceSupervisor
{
    /// <summary>Query parameter with which the attested viewer-service page opens its WebSocket; its
    /// value is the session id that <see cref="TryAttest"/> handed out as the callback token.</summary>
    public const string ClientQueryProperty = "dalnebex-viewer-service-session";
}
