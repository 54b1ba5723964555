namespace dalnebex.Connect.Api;

/// <summary>Fixed strings of the REST bridge surface (<see cref="ApiBridgeEndpoints"/>).</summary>
internal static class FixedString
{
    public const string Empty = "";
    public const string CommaSeparator = ", ";

    /// <summary>Every bridge request starts with this segment.</summary>
    public const string BridgePathPrefix = "/bridge";
    /// <summary>Route value naming the REST-API interface the request is forwarded to.</summary>
    public const string InterfaceParameterName = "interfaceId";
    /// <summary>
    /// Expands to "/bridge/{interfaceId}/{**path}". The catch-all keeps slashes, so
    /// "/bridge/plc1/a/b" yields path "a/b".
    /// </summary>
    public const string BridgeRoutePattern = BridgePathPrefix + "/{" + InterfaceParameterName + "}/{**path}";

    /// <summary>Sequence number of a forwarded response: header for the browser, item for the access log.</summary>
    public const string AiProofHeaderName = "X-Connect-Ai-Proof";
    public const string AiProofItemKey = "rv.connect.bridge-proof";
    public const string XConnectKeyLowercase = "x-connect-key";

    /// <summary>
    /// The placeholders become structured log property names. Renaming one changes the logged
    /// fields.
    /// </summary>
    public const string BridgeTimingAccessLogFormat =
        "Bridge {Interface} {Path} -> {Status} in {ElapsedMs} ms (proof {Proof})";

    /// <summary>Upstream rate-limit headers (X-RateLimit-Limit, -Remaining, -Reset) are passed on and exposed.</summary>
    public const string RateLimitHeaderPrefix = "X-RateLimit-";

    /// <summary>
    /// Stops browsers from guessing a content type other than the one sent, which downloads rely
    /// on.
    /// </summary>
    public const string NoSniffHeaderValue = "nosniff";
    /// <summary>Nothing in a forwarded body loads or runs; only the own UI may frame it.</summary>
    public const string ParentFrameAncestorsCsp = "default-src 'none'; frame-ancestors 'self'";

    public const string ApplicationJsonMime = "application/json";
    public const string ApplicationJsonUtf8Mime = "application/json; charset=utf-8";
    public const string TextJsonMime = "text/json";
    public const string TextPlainMime = "text/plain";
    public const string TextPlainUtf8Mime = "text/plain; charset=utf-8";
    public const string ImagePngMime = "image/png";
    public const string ImageJpegMime = "image/jpeg";
    public const string ImageGifMime = "image/gif";
    public const string ImageWebpMime = "image/webp";
    public const string ApplicationPdfMime = "application/pdf";

    /// <summary>Anything not passive is served as a download.</summary>
    public const string OctetStreamMime = "application/octet-stream";
    /// <summary>
    /// Sent with OctetStreamMime so the browser saves the body instead of rendering it.
    /// </summary>
    public const string AttachmentDisposition = "attachment";
}
