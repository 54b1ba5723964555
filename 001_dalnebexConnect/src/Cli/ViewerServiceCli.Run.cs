/*
 * Handles the viewer-service management commands through the gateway's status route. RunMainAsync
 * parses the arguments and builds an HTTP client for the address that GatewayAddress derives.
 * RunAsync then either stops the service, or makes sure a gateway answers (launching a detached
 * one if needed), posts a start request and polls the status until it is ready, failed or past the
 * deadline. ReadStatusAsync reduces the status body to a small view, and Fail turns a reason into
 * the printed text and the exit code. One deadline covers both the gateway launch wait and the
 * readiness poll.
 */
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Cli;

public sealed partial class ViewerServiceCli
{
    /// <summary>Gateway route that starts, stops and reports the viewer service.</summary>
    public const string StatusRoute = "/api/internal/viewer-service/status";

    /// <summary>
    /// Pause between health and status polls; it is awaited on the injected clock, so a test clock
    /// can advance it.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Runs one management invocation against the gateway behind the client: stop the service, or start it
    /// (starting a detached gateway first when none answers) and wait until the kiosk reports ready.
    /// Returns the process exit code (0, or <see cref="ViewerServiceExitCodes.FromReason"/> of the failure).
    /// </summary>
    public async Task<int> RunAsync(ViewerServiceCliOptions options, TextWriter output, CancellationToken token = default)
    {
        // An injected platform answer overrides the operating-system check; without one, only
        // Windows and Linux go on.
        if (!(_supportedPlatform ?? (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())))
            return Fail(output, ViewerServiceReasons.UnsupportedPlatform, caa.fqz.UD());

        try
        {
            if (options.Stop)
            {
                // When no gateway answers, stopping needs no request: the disabled state is
                // printed and the exit code is 0.
                if (!await HealthyAsync(token))
                {
                    await output.WriteLineAsync(ViewerServiceState.Disabled);
                    return 0;
                }
                // The disabled state is printed only after the stop answer has passed
                // RequireSuccessAsync.
                using var stopped = await _client.PostAsJsonAsync(StatusRoute, new { action = "stop" }, token);
                await RequireSuccessAsync(stopped, token);
                await output.WriteLineAsync(ViewerServiceState.Disabled);
                return 0;
            }

            // The deadline is fixed once, before any launch, so time spent waiting for a new
            // gateway comes out of the readiness wait; for example, a WaitReady of 60 s with 20 s
            // to get the gateway healthy leaves 40 s for the kiosk.
            var deadline = _clock.GetUtcNow() + options.WaitReady;
            IDetachedGatewayProcess? gateway = null;
            if (!await HealthyAsync(token))
            {
                // StartedService records that this call launched the gateway; it is reset if the
                // launch is abandoned.
                gateway = _launcher.Start(options.GatewayArguments);
                StartedService = true;
                while (!await HealthyAsync(token))
                {
                    if (_clock.GetUtcNow() >= deadline)
                    {
                        // A gateway that is still not healthy at the deadline is killed with its
                        // process tree, so no detached process stays behind, and the run fails as
                        // unreachable.
                        gateway.KillTree();
                        gateway.Dispose();
                        StartedService = false;
                        return Fail(output, ViewerServiceReasons.HttpUnreachable, null);
                    }
                    await Task.Delay(PollInterval, _clock, token);
                }
            }
            // A healthy launched gateway keeps running and only the local handle is released; when
            // a gateway already answered, gateway stays null.
            gateway?.Dispose();

            var start = options.Start;
            // With options.Start null, every start setting is sent as null.
            using (var started = await _client.PostAsJsonAsync(StatusRoute, new
            {
                action = "start",
                project = start?.Project,
                document = start?.Document,
                performance = start?.Performance,
                trustProjectCode = start?.TrustProjectCode,
            }, token))
            {
                await RequireSuccessAsync(started, token);
            }

            // Polls until the status is ready, the state is Failed (its reason decides the exit
            // code) or the deadline passes; a null status from an unreadable body just polls
            // again.
            while (true)
            {
                var status = await ReadStatusAsync(token);
                if (status is { Ready: true })
                {
                    await output.WriteLineAsync($"{status.State} ready");
                    return 0;
                }
                if (status?.State == ViewerServiceState.Failed)
                    return Fail(output, status.Reason, null);
                if (_clock.GetUtcNow() >= deadline)
                    return Fail(output, caa.fqz.BmZ(), null);
                await Task.Delay(PollInterval, _clock, token);
            }
        }
        catch (ServiceCliException exception)
        {
            // A service error prints its own message and derives the exit code from that same
            // text.
            return Fail(output, exception.Message, exception.Message);
        }
        catch (HttpRequestException)
        {
            // Any transport failure, including during the health checks, is reported as an
            // unreachable gateway.
            return Fail(output, ViewerServiceReasons.HttpUnreachable, null);
        }
    }

    /// <summary>
    /// Entry of the management verbs from <c>Main</c>: parses argv (a usage error prints its text and exits
    /// with the code of <c>invalid_argument</c>), talks to the gateway named by the forwarded <c>--urls</c> or
    /// <c>--port</c> (else the default loopback URL) and starts a detached gateway when none answers.
    /// </summary>
    public static async Task<int> RunMainAsync(string[] args, TextWriter output, IDetachedGatewayLauncher? launcher = null,
        CancellationToken token = default)
    {
        ViewerServiceCliOptions options;
        try
        {
            options = ViewerServiceCliOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            // A parse failure prints the exception text and returns an exit code without
            // contacting any gateway.
            await output.WriteLineAsync(exception.Message);
            return ViewerServiceExitCodes.FromReason(caa.fqz.BNh());
        }
        // The 30 s timeout bounds each single request; the overall wait is governed by RunAsync's
        // deadline.
        using var client = new HttpClient { BaseAddress = GatewayAddress(options.GatewayArguments), Timeout = TimeSpan.FromSeconds(30) };
        return await new ViewerServiceCli(client, launcher ?? new DetachedGatewayLauncher()).RunAsync(options, output, token);
    }

    /// <summary>The gateway URL from the forwarded gateway arguments (name/value pairs).</summary>
    internal static Uri GatewayAddress(IReadOnlyList<string> gatewayArguments)
    {
        string? urls = null, port = null;
        // Arguments are read as name/value pairs at even indexes; a trailing name without a value
        // is ignored, and a later pair with the same name wins.
        for (var i = 0; i + 1 < gatewayArguments.Count; i += 2)
        {
            if (gatewayArguments[i] == caa.fqz.BGb()) urls = gatewayArguments[i + 1];
            else if (gatewayArguments[i] == caa.fqz.pr()) port = gatewayArguments[i + 1];
        }
        var first = urls?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (first is not null && Uri.TryCreate(first.Replace("://+", "://127.0.0.1").Replace("://*", "://127.0.0.1")
                .Replace("://0.0.0.0", "://127.0.0.1"), UriKind.Absolute, out var uri))
            return new Uri(uri.GetLeftPart(UriPartial.Authority));
        // Otherwise a port from 1 to 65535 gives a loopback URL; a missing, non-numeric or
        // out-of-range port falls back to Program.DefaultUrl.
        return new Uri(port is not null && int.TryParse(port, out var number) && number is > 0 and <= 65535
            ? "http://127.0.0.1:" + number : Program.DefaultUrl);
    }

    /// <summary>
    /// Returns null for invalid JSON or a non-object body; missing or wrongly typed fields read as
    /// a null state, not ready and a null reason.
    /// </summary>
    private async Task<StatusView?> ReadStatusAsync(CancellationToken token)
    {
        try
        {
            using var response = await _client.GetAsync(StatusRoute, token);
            await RequireSuccessAsync(response, token);
            using var document = await response.Content.ReadFromJsonAsync<JsonDocument>(token);
            if (document?.RootElement is not { ValueKind: JsonValueKind.Object } body) return null;
            return new StatusView(
                body.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String ? state.GetString() : null,
                body.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True,
                body.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A given message replaces the text derived from the reason, but the exit code always comes
    /// from the reason.
    /// </summary>
    private static int Fail(TextWriter output, string? reason, string? message)
    {
        output.WriteLine(message ?? FailureMessage(reason));
        return ViewerServiceExitCodes.FromReason(reason);
    }

    private sealed record StatusView(string? State, bool Ready, string? Reason);
}
