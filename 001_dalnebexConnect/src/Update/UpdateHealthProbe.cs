/*
 * Fetches a health endpoint over HTTP, turns its JSON into a HealthReading, and checks that
 * reading against an update candidate. ReadAsync turns a non-success status or any exception into
 * an unreachable reading, and Parse does the same for malformed or incomplete JSON. Matches
 * accepts only a reachable reading whose version agrees with the candidate.
 */
using System.Net.Http;
using System.Text.Json;

namespace dalnebex.Connect.Update;

/// <summary>
/// Reads /health on the local connect (no Authorization header — /health is anonymous) and reports
/// whether it returns the expected version.
/// </summary>
public sealed class UpdateHealthProbe
{
    private readonly HttpClient httpClient;

    public UpdateHealthProbe(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<HealthReading> ReadAsync(string healthUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(healthUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new HealthReading(false, null, null);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return Parse(json);
        }
        catch (Exception)
        {
            // Cancellation is caught here too, so a cancelled call returns an unreachable reading
            // instead of throwing.
            return new HealthReading(false, null, null);
        }
    }

    internal static HealthReading Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("backblueConnect", out var section) || section.ValueKind != JsonValueKind.Object)
                return new HealthReading(false, null, null);

            string? semver = section.TryGetProperty("semver", out var semverElement) && semverElement.ValueKind == JsonValueKind.String
                ? semverElement.GetString()
                : null;
            // Build is optional: if it is missing, not a number, or outside int range (for example
            // 3000000000), it becomes null and the reading still counts as reachable.
            int? build = section.TryGetProperty("build", out var buildElement)
                && buildElement.ValueKind == JsonValueKind.Number
                && buildElement.TryGetInt32(out var buildValue)
                    ? buildValue
                    : null;
            // Only the semver string decides reachability.
            return semver != null ? new HealthReading(true, semver, build) : new HealthReading(false, null, null);
        }
        catch (JsonException)
        {
            return new HealthReading(false, null, null);
        }
    }

    /// <summary>True when the running version equals the candidate's semver (and build, if embedded).</summary>
    public static bool Matches(HealthReading reading, UpdateCandidate candidate)
    {
        if (!reading.Reachable || reading.Semver == null)
            return false;
        // The comparison ignores case, so "1.2.0-RC" matches "1.2.0-rc".
        if (!string.Equals(reading.Semver, candidate.Semver, StringComparison.OrdinalIgnoreCase))
            return false;
        // If the candidate has no build, any running build matches. Reading 1.2.0 build 7 matches
        // candidate 1.2.0 with no build, but not candidate 1.2.0 build 8.
        if (candidate.Build.HasValue)
            return reading.Build == candidate.Build.Value;
        return true;
    }

    public readonly record struct HealthReading(bool Reachable, string? Semver, int? Build);
}
