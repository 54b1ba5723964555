using System.Net;

namespace dalnebex.Connect.Historian;

/// <summary>An InfluxDB HTTP request answered with a non-success status; the body is kept (cut to 512 chars).</summary>
public sealed class InfluxHttpException(HttpStatusCode statusCode, string body)
    : Exception($"InfluxDB answered {(int)statusCode} {statusCode}: {body}")
{
    /// <summary>
    /// Kept separately so callers can branch on the status without parsing Message.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string Body { get; } = body;
}
