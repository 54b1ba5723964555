/*
 * Posts a run-test request body as JSON to the viewer service's run-test route and returns the
 * parsed reply, or turns a failed reply into a private exception. The constructor stores the
 * injected HTTP client, gateway launcher, optional platform override and run-id factory, and a
 * clock. On a failed reply, the error code and HTTP status set two flags on the exception: whether
 * the outcome is unknown and whether the failure is transient.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Cli;

/// <summary>CI test-run client: posts run-test requests to the viewer service and classifies failed replies.</summary>
public sealed partial class RunTestsCli
{
    private readonly HttpClient http;
    private readonly IDetachedGatewayLauncher gatewayLauncher;
    private readonly bool? platformOverride;
    private readonly Func<string> runIdFactory;
    private readonly TimeProvider time;

    /// <summary>Platform, clock and run-id seams are injectable.</summary>
    public RunTestsCli(HttpClient client, IDetachedGatewayLauncher launcher, TimeProvider? clock = null,
            bool? supportedPlatform = null, Func<string>? newRunId = null)
    {
        http = client;
        gatewayLauncher = launcher;
        platformOverride = supportedPlatform;
        runIdFactory = newRunId;
        // With no clock given, the real system time is used.
        time = clock ?? TimeProvider.System;
    }

    private sealed class ProtocolException(string message, bool outcomeUnknown = false, bool transient = false)
        : Exception(message)
    {
        public bool OutcomeUnknown { get; } = outcomeUnknown;
        public bool Transient { get; } = transient;
    }

    /// <summary>
    /// Returns null unless the element is an object holding that key with a string value, so a
    /// default, undefined element also yields null.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement element, string key)
        => element.ValueKind == System.Text.Json.JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;

    private async Task<System.Text.Json.JsonElement> SendCore(object body, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(ViewerToolRoutes.RunTest, body, ct);
        // If an error body cannot be parsed, payload stays default, error falls back to e.g. "HTTP
        // 502", and detail is dropped.
        JsonElement payload = default;
        try
        {
            // On a success status a JsonException is not caught, because the filter below only
            // applies to failed replies.
            payload = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            // A proxy or a failing server may answer with an empty or non-JSON body: the status still decides.
        }
        if (!response.IsSuccessStatusCode)
        {
            var error = Text(payload, Keys.Error) ?? "HTTP " + (int)response.StatusCode;
            // A 409 with the probe-busy code carries only the lock-phase text, with both flags
            // false.
            if ((int)response.StatusCode == 409 && error == ErrorCodes.ProbeBusy)
                throw new ProtocolException(RunTestLockPhases.ProbeBusy);
            // Error "x" with detail "y" gives "x y"; with no detail, appending null leaves just
            // "x".
            var message = error + (Text(payload, Keys.Detail) is { } detail ? " " + detail : null);
            // Outcome is unknown only for a 504 with the peer-confirmation code; lock-busy at any
            // status, or any 5xx, is transient, so that 504 case sets both flags.
            throw new ProtocolException(message,
                outcomeUnknown: (int)response.StatusCode == 504 && error == ViewerControlErrorCodes.PeerConfirmationUnknown,
                transient: error == ViewerControlErrorCodes.LockBusy || (int)response.StatusCode >= 500);
        }
        return payload;
    }
}
