/*
 * Carries a non-success lease server response as an exception, with its status code, error code
 * (also the message) and optional detail. Also holds lease timing options that Validate checks,
 * and a used/total seat count.
 */
namespace dalnebex.Connect.LicenseServer;

/// <summary>Non-success response from the license/lease server.</summary>
public sealed class LeaseServerException : Exception
{
    public LeaseServerException(int statusCode, string code, object? detail = null) : base(code)
    {
        StatusCode = statusCode;
        Code = code;
        Detail = detail;
    }

    public int StatusCode { get; }
    public string Code { get; }
    public object? Detail { get; }
}

/// <summary>Lease timing for a client.</summary>
public sealed record LeaseOptions(int HeartbeatSeconds = 60, int TimeoutSeconds = 300)
{
    internal void Validate()
    {
        // Heartbeat must be 15–300 s, and the timeout at least three heartbeats but at most 3600
        // s. For example, the defaults 60/300 pass because 300 ≥ 180.
        if (HeartbeatSeconds is < 15 or > 300 || TimeoutSeconds < HeartbeatSeconds * 3 || TimeoutSeconds > 3600)
            throw new ArgumentException("Lease timing invalid.");
    }
}

/// <summary>Seat accounting for one product class.</summary>
public sealed record LeaseSeats(int Used, int Total);
