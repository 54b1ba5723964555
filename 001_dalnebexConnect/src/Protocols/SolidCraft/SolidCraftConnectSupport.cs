namespace dalnebex.Connect.Protocols.SolidCraft;

using dalnebex.Connect.Workers;

/// <summary>
/// Caller identity and companion-command context for one SolidCraft `connect`
/// command. Grouping the add-in's request fields keeps the handler's
/// multi-instance attach decision expressible as data instead of a long
/// optional-argument signature.
/// </summary>
internal sealed record SolidCraftConnectRequest(
  int Port,
  long DocGen,
  string Design,
  long OwnerGeneration,
  string? OpenFile = null,
  BridgeOwnerOrigin OwnerOrigin = BridgeOwnerOrigin.Unknown,
  bool DesignIsHint = false,
  IReadOnlyList<string>? HintKeys = null)
{
  /// <summary>
  /// The commanding tab's durable identity, minted by the add-in when it claims
  /// the tab. Null for an unclaimed connect and for a pre-0.4.1 add-in.
  /// </summary>
  public string? TabId { get; init; }

  /// <summary>
  /// The connection the commanding tab currently holds, read off its
  /// `nav-health` WebSocket: its identity and the incarnation of that socket.
  /// `ConnectionId` is 0 when the tab has no socket open (a sleeping tab, a
  /// pre-0.4.2 add-in, or a native WebView2 host).
  /// </summary>
  public long ConnectionId { get; init; }

  /// <summary>
  /// Only meaningful alongside a nonzero ConnectionId. When ConnectionId is 0, BrowserIncarnation
  /// ignores this value and uses OwnerGeneration, so a stray value on a socketless request never
  /// fences a key. For example, ConnectionId 0, Incarnation 5 and OwnerGeneration 3 give 3.
  /// </summary>
  public long Incarnation { get; init; }

  /// <summary>
  /// The session incarnation the handler uses to fence a *reused*
  /// `<c>(tab, document)</c>` key. Versions 0.4.2 on have a socket
  /// incarnation and use that; a pre-0.4.2 add-in sends only the page-session
  /// `OwnerGeneration`, which serves the same fencing role on the
  /// legacy route. The two are never mixed: a request is either from a 0.4.2
  /// tab (socket incarnation authoritative) or from a legacy add-in
  /// (`OwnerGeneration` authoritative), never neither.
  /// </summary>
  internal long BrowserIncarnation =>
    ConnectionId != 0 ? Incarnation : OwnerGeneration;
}
