/*
 * Turns a `license` command line into one CliResult and prints it. The client verb edits this
 * gateway's licence-server pairing in the licence directory. Every other command goes through
 * ResolveMode to one of three places: HTTP requests to the gateway on a loopback port, HTTP
 * requests to the licence server's admin listener carrying a secret read from its runtime record,
 * or direct calls on a DirectLicenseSession opened over a licence directory. Each path maps HTTP
 * statuses or library failures to exit codes and next steps. Validation, file-access and
 * cancellation exceptions are caught in RunAsync and become results, and WriteAsync prints all of
 * them. The JSON helpers at the end read answers leniently: a missing, mistyped or unparsable
 * value yields null, "?" or zero, not an exception.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Connect.LicenseServer.Client;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Cli;

/// <summary>
/// Runs the <c>license</c> verbs: against the running gateway's licence endpoints on 127.0.0.1:&lt;port&gt;,
/// against the licence server's loopback admin listener (<c>--target license-server</c>), or offline on a
/// licence directory (<c>--license-dir</c> without <c>--port</c>) through <see cref="DirectLicenseSession"/>.
/// Every licence check stays where it is: the CLI only forwards and reports the product's answers.
/// </summary>
public static class LicenseCli
{
    /// <summary>
    /// This port is used when --port is absent, by gateway mode and by the client verb alike.
    /// </summary>
    public const int DefaultGatewayPort = 5100;
    /// <summary>
    /// This header carries the admin secret that FindAdminSecret reads from the licence server's
    /// runtime record; it is set on every request of the admin HTTP client.
    /// </summary>
    public const string AdminHeader = "X-RV-Connect-Admin";
    /// <summary>
    /// The gateway's local-status answer names its licence folder, URL-escaped, in this header;
    /// CheckGatewayDirectoryAsync unescapes the first value and compares it with --license-dir.
    /// </summary>
    public const string StoreHeader = "X-Dalnebex-License-Store";
    /// <summary>
    /// 64 KiB: ReadTokenFile refuses a larger file before reading any of it.
    /// </summary>
    private const int MaxTokenFileBytes = 64 * 1024;
    /// <summary>
    /// These are the accepted values of --target. When it is absent, ResolveMode picks
    /// license-server for server-only commands and gateway for the rest.
    /// </summary>
    private const string Gateway = "gateway";
    private const string LicenseServer = "license-server";

    /// <summary>
    /// Chosen by ResolveMode for every command except client, which ExecuteAsync handles first.
    /// </summary>
    private enum Mode { Gateway, Offline, LicenseServer }

    /// <summary>Parses and runs <paramref name="args"/> (the words after <c>license</c>); returns the exit code.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken cancellationToken = default)
    {
        LicenseCliOptions options;
        try
        {
            options = LicenseCliOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            // The options failed to parse, so --json is found by scanning the raw words. With it
            // the usage result goes to output as JSON; without it, to error as text.
            var json = args.Contains("--json", StringComparer.Ordinal);
            await (json ? output : error).WriteLineAsync(Usage(exception.Message).Format(json));
            return (int)CliExitCode.Usage;
        }
        return await RunAsync(options, output, error, cancellationToken);
    }

    /// <summary>
    /// Runs parsed options and maps what ExecuteAsync throws. ArgumentException from validation,
    /// ports or token files becomes a usage result, and file-system errors become io_error.
    /// Cancellation becomes "cancelled" only when this caller's token asked for it; other
    /// exceptions propagate.
    /// </summary>
    public static async Task<int> RunAsync(LicenseCliOptions options, TextWriter output, TextWriter error, CancellationToken cancellationToken = default)
    {
        CliResult result;
        try
        {
            result = await ExecuteAsync(options, output, cancellationToken);
        }
        catch (ArgumentException exception)
        {
            result = Usage(exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            result = new(CliExitCode.Error, "io_error", exception.Message, "Check the named files and folders and their permissions, then retry.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            result = new(CliExitCode.Error, "cancelled", "The command was cancelled.", "Run it again.");
        }
        // Printing happens once here for every caught outcome, so each path only builds a
        // CliResult.
        await WriteAsync(result, options, output, error);
        return (int)result.ExitCode;
    }

    /// <summary>
    /// --json always writes to output, even for failures. In text mode failures go to error and
    /// successes go to output unless --quiet. Under --quiet only a QuietValue's string is printed.
    /// </summary>
    private static async Task WriteAsync(CliResult result, LicenseCliOptions options, TextWriter output, TextWriter error)
    {
        if (options.Json)
        {
            await output.WriteLineAsync(result.Format(json: true));
        }
        else if (result.ExitCode != CliExitCode.Ok)
        {
            await error.WriteLineAsync(result.Format(json: false));
        }
        else if (!options.Quiet)
        {
            await output.WriteLineAsync(result.Format(json: false));
        }
        else if (result.Data is QuietValue value)
        {
            await output.WriteLineAsync(value.Value);
        }
    }

    /// <summary>Data of a result whose one value <c>--quiet</c> still prints (a code the user has to take away).</summary>
    private sealed record QuietValue(string Value);

    /// <summary>
    /// Quiet mode without --json swaps the data for a QuietValue, so only that value is printed.
    /// With --json the full data object stays, because WriteAsync prints the whole result.
    /// </summary>
    private static object Quiet(LicenseCliOptions options, string value, object data) =>
        options.Quiet && !options.Json ? new QuietValue(value) : data;

    /// <summary>
    /// When the parser's message is the generic usage text itself, a short sentence replaces it, so
    /// the usage text is not printed twice, as message and as next step.
    /// </summary>
    internal static CliResult Usage(string message) =>
        new(CliExitCode.Usage, "usage", message == LicenseCliOptions.Usage ? "Not a license command line." : message, LicenseCliOptions.Usage);

    /// <summary>
    /// client is matched before ResolveMode, so its options are not checked against the gateway,
    /// offline or licence-server rules.
    /// </summary>
    private static async Task<CliResult> ExecuteAsync(LicenseCliOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        if (options.Command == "client")
            return await ClientAsync(options, cancellationToken);
        return ResolveMode(options) switch
        {
            Mode.LicenseServer => await LicenseServerAsync(options, output, cancellationToken),
            Mode.Offline => await OfflineAsync(options, cancellationToken),
            _ => await GatewayAsync(options, cancellationToken)
        };
    }

    /// <summary>
    /// Only the licence server offers these commands. They default to --target license-server and
    /// are refused with --target gateway.
    /// </summary>
    private static bool ServerOnly(string command) => command is "leases" or "release" or "pair" or "unpair" or "logs";

    private static Mode ResolveMode(LicenseCliOptions options)
    {
        // Example: `license leases` with no --target resolves to license-server; `license status`
        // resolves to gateway.
        var target = options.Target ?? (ServerOnly(options.Command) ? LicenseServer : Gateway);
        // The checks run in order and the first failure throws an ArgumentException, which
        // RunAsync reports as a usage result.
        if (target is not (Gateway or LicenseServer))
            throw new ArgumentException("--target must be gateway or license-server.");
        if (target == LicenseServer)
        {
            // deactivate and register exist only against the gateway. --port cannot name the
            // licence server, whose listener is chosen by --admin-port.
            if (options.Command is "deactivate" or "register")
                throw new ArgumentException($"license {options.Command} acts on the gateway; drop --target license-server.");
            if (options.Port is not null)
                throw new ArgumentException("--port names the gateway; the licence server is reached on --admin-port.");
            return Mode.LicenseServer;
        }
        if (ServerOnly(options.Command))
            throw new ArgumentException($"license {options.Command} acts on the licence server; use --target license-server.");
        // The gateway and offline paths reject options that only the licence server uses.
        // deactivate must name the key whose activation the portal releases.
        if (options.AdminPort is not null)
            throw new ArgumentException("--admin-port applies to --target license-server only.");
        if (options.Force)
            throw new ArgumentException("--force applies to the licence server's floating import and activation only (--target license-server).");
        if (options.Command == "deactivate" && options.Key is null)
            throw new ArgumentException("license deactivate needs --key <licence key>: the portal releases the activation of that key.");
        // An offline activation is refused before any request or session unless its value passes
        // OfflineActivationRequest.IsLicenseKey.
        if (options.Command == "activate" && options.Offline && !OfflineActivationRequest.IsLicenseKey(options.Value))
            throw new ArgumentException("An offline activation needs a licence key (rv_lic_…).");
        // --license-dir alone means offline work on that folder; with --port as well the gateway
        // is used and must prove it keeps its licence there. Example: `--license-dir d` gives
        // Offline, `--license-dir d --port 5200` gives Gateway plus the folder check.
        return options.LicenseDirectory is not null && options.Port is null ? Mode.Offline : Mode.Gateway;
    }

    private static int GatewayPort(LicenseCliOptions options) => ParsePort(options.Port, "--port") ?? DefaultGatewayPort;

    /// <summary>
    /// NumberStyles.None admits digits only, so "+80", " 80" and "-1" fail, and "0" or "70000" fail
    /// the range. A null raw value returns null so the caller's default applies.
    /// </summary>
    private static int? ParsePort(string? raw, string name)
    {
        if (raw is null) return null;
        if (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new ArgumentException($"{name} must be a TCP port between 1 and 65535.");
        return port;
    }

    /// <summary>
    /// An explicit --license-dir wins over the platform default; RuntimeTargetResolver normalizes
    /// either before use.
    /// </summary>
    private static string LicenseDirectory(LicenseCliOptions options) =>
        RuntimeTargetResolver.NormalizeLicenseDirectory(options.LicenseDirectory ?? PlatformPaths.ResolveLicenseDirectory());

    // ---------------------------------------------------------------- gateway (HTTP on loopback)

    private static async Task<CliResult> GatewayAsync(LicenseCliOptions options, CancellationToken cancellationToken)
    {
        var port = GatewayPort(options);
        // Long enough for the gateway's own portal round trip (at most 300 s by its settings).
        using var http = Loopback(port, TimeSpan.FromSeconds(320));
        try
        {
            // ResolveMode sends a folder without --port to offline mode, so here both were given.
            // The gateway's folder is checked before the command runs.
            if (options.LicenseDirectory is not null)
            {
                var mismatch = await CheckGatewayDirectoryAsync(http, LicenseDirectory(options), cancellationToken);
                if (mismatch is not null) return mismatch;
            }
            // Arms are tried top to bottom, so `activate --offline` reaches the offline code
            // request before the online activation arm.
            return options.Command switch
            {
                "status" => await GatewayStatusAsync(http, cancellationToken),
                "seats" => await GatewaySeatsAsync(http, cancellationToken),
                "import" => await SendAsync(http, HttpMethod.Post, "api/license/activate", TokenBody(options.Value!), cancellationToken, Imported),
                "activate" when options.Offline => await GatewayOfflineRequestAsync(http, options, cancellationToken),
                "offline-request" => await GatewayOfflineRequestAsync(http, options, cancellationToken),
                "activate" => await SendAsync(http, HttpMethod.Post, "api/activation/online/activate", new { licenseKey = options.Value }, cancellationToken,
                    body => new CliResult(CliExitCode.Ok, "license_activated", $"The licence was activated; licence state: {Text(body, "state")}.", "Check it with `license status`.")),
                "deactivate" => await SendAsync(http, HttpMethod.Post, "api/activation/online/deactivate", new { licenseKey = options.Key }, cancellationToken,
                    body => new CliResult(CliExitCode.Ok, "license_deactivated", $"The activation was released; licence state: {Text(body, "state")}.", "Activate again with `license activate <licence key>`.")),
                "register" => await SendAsync(http, HttpMethod.Post, "api/activation/community/register", new { email = options.Value }, cancellationToken,
                    body => new CliResult(CliExitCode.Ok, Text(body, "status") ?? "registration-accepted",
                        "The community registration was sent; the gateway polls the portal until the licence arrives.",
                        "Confirm the e-mail, then check `license status`.", Property(body, "registration"))),
                _ => Usage(LicenseCliOptions.Usage)
            };
        }
        catch (HttpRequestException)
        {
            // Refusals come back as status codes, not exceptions, so an HttpRequestException here
            // means no gateway answered on the port at all.
            return new(CliExitCode.ServiceNotRunning, "service_not_running", $"No dalnebex Connect gateway answers on 127.0.0.1:{port}.",
                "Start the gateway, name its port with --port, or work on the licence folder offline with --license-dir <dir>.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException without a cancelled token is HttpClient's own 320-second
            // timeout; a cancelled token passes on to RunAsync instead.
            return new(CliExitCode.ServiceNotRunning, "service_timeout", $"The gateway on 127.0.0.1:{port} did not answer in time.", "Check the gateway log, then retry.");
        }
    }

    /// <summary>
    /// Without a proxy, requests go straight to 127.0.0.1. With redirects off, a 3xx answer comes
    /// back as a non-success status for the failure mapping.
    /// </summary>
    private static HttpClient Loopback(int port, TimeSpan timeout) =>
        new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = timeout
        };

    /// <summary>With both --port and --license-dir, the gateway must keep its licence in that directory.</summary>
    private static async Task<CliResult?> CheckGatewayDirectoryAsync(HttpClient http, string directory, CancellationToken cancellationToken)
    {
        // A refused request, or a folder that SameLicenseDirectory does not match, gives
        // license_dir_mismatch and stops the command. The message says "an unknown folder" when no
        // header came.
        using var response = await http.GetAsync("api/license/local-status", cancellationToken);
        var store = response.Headers.TryGetValues(StoreHeader, out var values) ? Uri.UnescapeDataString(values.First()) : null;
        if (response.IsSuccessStatusCode && RuntimeTargetResolver.SameLicenseDirectory(store, directory)) return null;
        return new(CliExitCode.Error, "license_dir_mismatch",
            $"The gateway on this port keeps its licence in {store ?? "an unknown folder"}, not in {directory}.",
            "Name the gateway that uses this folder (--port), or drop --port to work on the folder offline.");
    }

    private static async Task<CliResult> GatewayStatusAsync(HttpClient http, CancellationToken cancellationToken)
    {
        // The local-status answer is handed whole to StatusResult; seats read api/license/status
        // instead.
        using var response = await http.GetAsync("api/license/local-status", cancellationToken);
        if (!response.IsSuccessStatusCode) return await GatewayFailureAsync(response, cancellationToken);
        return StatusResult(await ReadJsonAsync(response, cancellationToken));
    }

    /// <summary>
    /// The gateway and offline paths both use this method. The code is "license_" plus the state,
    /// e.g. "license_unknown" when no state string is present. Only a JSON true in gatewayAllowed
    /// gives Ok; anything else exits Unlicensed. A string "error" is appended in parentheses.
    /// </summary>
    private static CliResult StatusResult(JsonElement status)
    {
        var state = Text(status, "state") ?? "unknown";
        var allowed = Property(status, "gatewayAllowed") is { ValueKind: JsonValueKind.True };
        var detail = Text(status, "error") is { } failure ? $" ({failure})" : "";
        return allowed
            ? new(CliExitCode.Ok, "license_" + state, $"Licence state: {state}; the gateway may run its interfaces.{detail}", "Nothing to do.", status)
            : new(CliExitCode.Unlicensed, "license_" + state, $"Licence state: {state}; the gateway is not licensed to run its interfaces.{detail}",
                "Activate with `license activate <licence key>`, import a vendor token with `license import <file>`, or register with `license register <email>`.", status);
    }

    private static async Task<CliResult> GatewaySeatsAsync(HttpClient http, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync("api/license/status", cancellationToken);
        if (!response.IsSuccessStatusCode) return await GatewayFailureAsync(response, cancellationToken);
        var status = await ReadJsonAsync(response, cancellationToken);
        var seats = Property(status, "writeSeats");
        var state = Text(status, "state") ?? "unknown";
        // A missing or non-object writeSeats is still a success, reported with a null pool so JSON
        // readers see the field.
        if (seats is not { ValueKind: JsonValueKind.Object } pool)
            return new(CliExitCode.Ok, "write_seats_none", $"The gateway keeps no write seats (licence state: {state}).",
                "Write seats come with a licence that grants write sessions.", new { state, writeSeats = (object?)null });
        // Number keeps the raw JSON number and shows "?" for a missing one. For example, used 2
        // without max prints "2 of ? write seat(s) in use".
        return new(CliExitCode.Ok, "write_seats", $"{Number(pool, "used")} of {Number(pool, "max")} write seat(s) in use (licence state: {state}).",
            "Release a seat from the editor that holds it.", pool);
    }

    private static async Task<CliResult> GatewayOfflineRequestAsync(HttpClient http, LicenseCliOptions options, CancellationToken cancellationToken)
    {
        // The gateway computes the activation code on its own machine; the CLI only formats it
        // with the portal URL from the same answer.
        using var response = await http.GetAsync("api/license/fingerprint-code", cancellationToken);
        if (!response.IsSuccessStatusCode) return await GatewayFailureAsync(response, cancellationToken);
        var body = await ReadJsonAsync(response, cancellationToken);
        return await OfflineCodeAsync(Text(body, "activationCode"), Text(body, "portalUrl"), options);
    }

    private static async Task<CliResult> OfflineCodeAsync(string? code, string? portalUrl, LicenseCliOptions options)
    {
        // A missing or empty activationCode becomes invalid_response rather than an empty code on
        // screen or in the file.
        if (string.IsNullOrEmpty(code))
            return new(CliExitCode.Error, "invalid_response", "The offline activation code is missing from the answer.", "Retry; check the gateway log.");
        // The step text mentions the licence key only for `activate --offline`. The default portal
        // URL stands in when the answer gives none.
        var next = $"Open {portalUrl ?? LicenseDefaults.DefaultPortalUrl} on a machine with internet access{(options.Command == "activate" ? " with your licence key" : "")}, hand it this code, then import the token it gives you with `license import <file>`.";
        if (options.Output is { } path)
        {
            // --output writes the code and a newline to that file, replacing its content, and
            // reports the full path. Without it the code is printed, or printed alone under
            // --quiet.
            await File.WriteAllTextAsync(path, code + Environment.NewLine);
            return new(CliExitCode.Ok, "offline_request_written", $"The offline activation code was written to {Path.GetFullPath(path)}.", next, new { file = Path.GetFullPath(path), portalUrl });
        }
        return new(CliExitCode.Ok, "offline_request", "Offline activation code created.", next, Quiet(options, code, new { activationCode = code, portalUrl }));
    }

    private static object TokenBody(string path)
    {
        var (token, licenseKey) = ReadTokenFile(path);
        return new { token, licenseKey };
    }

    /// <summary>
    /// A missing state in the gateway's answer prints as empty text.
    /// </summary>
    private static CliResult Imported(JsonElement body) =>
        new(CliExitCode.Ok, "license_imported", $"The licence token was imported; licence state: {Text(body, "state")}.", "Check it with `license status`.");

    /// <summary>Sends one request; a refusal is answered by <paramref name="failure"/> (default: the gateway's refusals).</summary>
    private static async Task<CliResult> SendAsync(HttpClient http, HttpMethod method, string path, object? body, CancellationToken cancellationToken,
        Func<JsonElement, CliResult> success, Func<HttpResponseMessage, CancellationToken, Task<CliResult>>? failure = null)
    {
        // A null body sends no content. Other bodies are serialized with CliResult.JsonOptions.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: CliResult.JsonOptions) };
        using var response = await http.SendAsync(request, cancellationToken);
        // A refusal goes to failure when one is given, else to GatewayFailureAsync. On success the
        // mapper gets the parsed body, or a default element when the body is empty or not JSON.
        if (!response.IsSuccessStatusCode) return await (failure ?? GatewayFailureAsync)(response, cancellationToken);
        return success(await ReadJsonAsync(response, cancellationToken));
    }

    /// <summary>The gateway's refusals (<c>{error, reason, …}</c>) as CLI results.</summary>
    private static async Task<CliResult> GatewayFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await ReadJsonAsync(response, cancellationToken);
        // The reason falls back from "reason" to "error" to "http-<status>". Example:
        // {"error":"Bad key","reason":"bad"} gives the message "Bad key (bad)"; {"error":"Bad
        // key"} alone makes both reason and message "Bad key"; an empty 502 body gives "http-502".
        var reason = Text(body, "reason") ?? Text(body, "error") ?? $"http-{(int)response.StatusCode}";
        var message = Text(body, "error") is { } error && error != reason ? $"{error} ({reason})" : reason;
        object? data = body.ValueKind == JsonValueKind.Object ? body : null;
        // Specific arms come first: a 503 with a fingerprint reason precedes the generic 503, and
        // the client-mode 400 precedes the generic 400. A 404 is read as the route itself missing,
        // so the path is named.
        return response.StatusCode switch
        {
            HttpStatusCode.ServiceUnavailable when IsFingerprintUnavailable(body) => new(CliExitCode.FingerprintUnavailable, reason,
                "This machine has no usable hardware fingerprint: " + message, "Run the gateway on the licensed machine itself (not in a container or VM without hardware identifiers), or contact support.", data),
            HttpStatusCode.BadRequest when reason == LicenseService.ClientModeRefused => new(CliExitCode.Rejected, reason,
                "This gateway follows a licence server; its licence is managed there.", "Manage the licence on the licence server (`--target license-server`) or run `license client clear` first.", data),
            HttpStatusCode.BadRequest => new(CliExitCode.Rejected, reason, "Refused: " + message, NextStepFor(reason, body), data),
            HttpStatusCode.Conflict => new(CliExitCode.Error, reason, "The licence store is busy or changed meanwhile: " + message, "Retry in a moment.", data),
            HttpStatusCode.ServiceUnavailable => new(CliExitCode.Unreachable, reason, "The licence portal is not available: " + message, "Check the network and the portal address setting, then retry.", data),
            HttpStatusCode.NotFound => new(CliExitCode.Error, "endpoint_not_found", $"The gateway does not offer {response.RequestMessage?.RequestUri?.AbsolutePath}.", "Update the gateway to the CLI's version.", data),
            _ => new(CliExitCode.Error, reason, $"The gateway answered {(int)response.StatusCode}: {message}", "Check the gateway log, then retry.", data)
        };
    }

    /// <summary>
    /// Matches either library's fingerprint reason code, or, when no such reason came, an error
    /// text with those fixed leading words.
    /// </summary>
    private static bool IsFingerprintUnavailable(JsonElement body) =>
        Text(body, "reason") is OfflineActivationRequest.FingerprintUnavailable or LicenseActivationClientStrings.FingerprintUnavailable
        || Text(body, "error")?.StartsWith("Hardware fingerprint unavailable", StringComparison.Ordinal) == true;

    /// <summary>
    /// Offline callers pass a default element, so Text finds no portalUrl and the default portal
    /// URL is named. Unknown reasons get the generic vendor-token advice.
    /// </summary>
    private static string NextStepFor(string reason, JsonElement body) => reason switch
    {
        LicenseActivationClientStrings.SeatLimitReached =>
            $"Release one of the listed devices in the portal {Text(body, "portalUrl") ?? LicenseDefaults.DefaultPortalUrl}, then retry.",
        LicenseActivationClientStrings.LicenseExpired => "Renew the licence in the portal, then activate again.",
        LicenseService.RegistrationInvalidEmail => "Give a valid e-mail address.",
        _ => "Use a licence token or key issued for this machine by the vendor portal."
    };

    // ---------------------------------------------------------------- offline (licence directory)

    private static async Task<CliResult> OfflineAsync(LicenseCliOptions options, CancellationToken cancellationToken)
    {
        var directory = LicenseDirectory(options);
        // Commands that need the running gateway are answered before any session is opened. status
        // on a missing folder is reported instead of opening one.
        switch (options.Command)
        {
            case "register":
                return new(CliExitCode.ServiceNotRunning, "gateway_required",
                    "Community registration runs in the gateway, which polls the portal until the licence arrives.",
                    "Start the gateway and run `license register <email>` without --license-dir.");
            case "seats":
                return new(CliExitCode.ServiceNotRunning, "gateway_required", "Write seats are held by the running gateway.",
                    "Start the gateway and run `license seats` without --license-dir.");
            case "status" when !Directory.Exists(directory):
                return new(CliExitCode.Error, "license_dir_not_found", $"There is no licence directory at {directory}.", "Name the directory the gateway uses (--license-dir).");
        }
        string? token = null, key = null;
        // The token file is read before the session opens, so a bad file fails as a usage result
        // without the store being opened.
        if (options.Command == "import")
            (token, key) = ReadTokenFile(options.Value!);

        DirectLicenseSession session;
        try
        {
            // Opening failures of these four types become license_dir_unavailable; exceptions of
            // other types propagate.
            session = new DirectLicenseSession(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
        {
            return new(CliExitCode.Error, "license_dir_unavailable", $"The licence directory {directory} cannot be opened: {exception.Message}", "Check the directory and its owner, then retry.");
        }
        // The session is disposed when any case returns, and before the usage fallback below.
        using (session)
        {
            switch (options.Command)
            {
                case "status":
                    // The status object is serialized to JSON so one StatusResult serves both
                    // paths; Property matches its names ignoring case.
                    return StatusResult(JsonSerializer.SerializeToElement(session.License.GetStatus(), CliResult.JsonOptions));
                case "import":
                    // The key from a JSON token file is passed only when IsLicenseKey accepts it;
                    // otherwise the token is imported alone.
                    var imported = session.License.ImportActivation(token!, OfflineActivationRequest.IsLicenseKey(key) ? key : null);
                    // StoreBusy is a retryable Error. Every other invalid import is Rejected, with
                    // "invalid-token" as code when the library names no error.
                    return imported.IsValid
                        ? new(CliExitCode.Ok, "license_imported", $"The licence token was imported; licence state: {session.License.GetStatus().State}.", "Check it with `license status`.")
                        : imported.Error == LicenseConstants.StoreBusy
                            ? new(CliExitCode.Error, imported.Error, "The licence store is busy.", "Retry in a moment.")
                            : new(CliExitCode.Rejected, imported.Error ?? "invalid-token", "Refused: " + (imported.Error ?? "the token is not valid"), NextStepFor(imported.Error ?? "", default));
                // Both labels share one body; the `when` guard leaves plain `activate` to the
                // online case below.
                case "activate" when options.Offline:
                case "offline-request":
                    var fingerprint = session.Fingerprint.GetFingerprint();
                    // Here the CLI builds the request itself from the machine name, the
                    // fingerprint components, the current UTC time and the tool version. The
                    // gateway path asks the gateway instead.
                    var request = OfflineActivationRequest.Create(null, null, null, null, Environment.MachineName, fingerprint.Components, DateTimeOffset.UtcNow, ToolVersion());
                    // The portal URL comes from the session configuration under
                    // PortalUrlEnvironment, falling back to the default.
                    var portalUrl = session.Configuration[LicenseDefaults.PortalUrlEnvironment] ?? LicenseDefaults.DefaultPortalUrl;
                    // The fingerprint error is tested first because it has its own exit code; any
                    // other request error is a plain rejection.
                    if (request.Error == OfflineActivationRequest.FingerprintUnavailable)
                        return new(CliExitCode.FingerprintUnavailable, request.Error, "This machine has no usable hardware fingerprint, so no offline activation code can be made.",
                            "Run the command on the licensed machine itself (not in a container or VM without hardware identifiers), or contact support.");
                    if (request.Error is not null)
                        return new(CliExitCode.Rejected, request.Error, "No offline activation code: " + request.Error, "Contact support.");
                    return await OfflineCodeAsync(request.Code, portalUrl, options);
                case "activate":
                    // Online activation and deactivation run through the session; ActivationResult
                    // maps their outcome.
                    return ActivationResult(await session.Activation.ActivateAsync(options.Value!, null, cancellationToken), "license_activated", session);
                case "deactivate":
                    return ActivationResult(await session.Activation.DeactivateAsync(options.Key!, cancellationToken), "license_deactivated", session);
            }
        }
        // Only commands that no case handles reach this line, after the session is disposed.
        return Usage(LicenseCliOptions.Usage);
    }

    private static CliResult ActivationResult(LicenseActivationResult result, string success, DirectLicenseSession session)
    {
        // The code is the library's ErrorCode, else the Failure enum's name, e.g.
        // "PortalUnreachable".
        var code = result.ErrorCode ?? result.Failure.ToString();
        // Devices are attached only to the refusal result, and only when the list is non-empty.
        object? devices = result.Devices is { Count: > 0 } list ? new { devices = list } : null;
        return result.Failure switch
        {
            LicenseActivationFailure.None when result.IsSuccess => new(CliExitCode.Ok, success, $"Done; licence state: {session.License.GetStatus().State}.", "Check it with `license status`."),
            LicenseActivationFailure.FingerprintUnavailable => new(CliExitCode.FingerprintUnavailable, code, "This machine has no usable hardware fingerprint.",
                "Run the command on the licensed machine itself (not in a container or VM without hardware identifiers), or contact support."),
            LicenseActivationFailure.PortalUnreachable => new(CliExitCode.Unreachable, code, "The licence portal could not be reached.", "Check the network and the portal address setting, then retry."),
            LicenseActivationFailure.StoreBusy or LicenseActivationFailure.LicenseChangedConcurrently or LicenseActivationFailure.StoreUnavailable =>
                new(CliExitCode.Error, code, "The licence store is busy or unavailable.", "Retry in a moment; check the directory's owner."),
            _ => new(CliExitCode.Rejected, code, "Refused: " + code, NextStepFor(code, default), devices)
        };
    }

    /// <summary>
    /// Uses the assembly's informational version, else the library default; the offline activation
    /// request carries it.
    /// </summary>
    private static string ToolVersion() =>
        typeof(LicenseCli).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? LicenseDefaults.DefaultToolVersion;

    /// <summary>A token file holds the compact token, or JSON <c>{"token": …, "licenseKey": …}</c>.</summary>
    private static (string Token, string? LicenseKey) ReadTokenFile(string path)
    {
        var file = new FileInfo(path);
        // A missing or oversized file raises ArgumentException, which RunAsync reports as a usage
        // result with this message.
        if (!file.Exists) throw new ArgumentException($"There is no token file at {file.FullName}.");
        if (file.Length > MaxTokenFileBytes) throw new ArgumentException("The token file is larger than a licence token can be.");
        // The text is trimmed and a leading byte-order mark dropped, and then its first character
        // decides the format.
        var text = File.ReadAllText(file.FullName, Encoding.UTF8).Trim().TrimStart('\uFEFF');
        // Text starting with '{' must be JSON with a non-blank string "token". Unparsable JSON and
        // JSON without that field end in the same ArgumentException. The licenseKey is returned as
        // found, or null.
        if (text.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                var token = Text(document.RootElement, "token");
                if (!string.IsNullOrWhiteSpace(token)) return (token.Trim(), Text(document.RootElement, "licenseKey"));
            }
            catch (JsonException) { }
            throw new ArgumentException("The token file holds JSON without a \"token\" field.");
        }
        // Any other non-empty text is taken whole as the compact token, with no licence key.
        if (text.Length == 0) throw new ArgumentException("The token file is empty.");
        return (text, null);
    }

    // ---------------------------------------------------------------- client set / clear (this gateway's licence-server pairing)

    private static async Task<CliResult> ClientAsync(LicenseCliOptions options, CancellationToken cancellationToken)
    {
        // client works on the licence folder and the gateway port directly; clear needs no running
        // gateway or licence server.
        var directory = LicenseDirectory(options);
        var port = GatewayPort(options);
        if (options.ClientAction == "clear")
        {
            // Existence is checked before Clear so the result can say whether a pairing was
            // removed; both outcomes exit Ok.
            var existed = File.Exists(LeaseClientConfiguration.PathFor(directory, port));
            LeaseClientConfiguration.Clear(directory, port);
            return new(CliExitCode.Ok, existed ? "license_client_cleared" : "license_client_not_paired",
                existed ? "This gateway no longer follows a licence server." : "This gateway did not follow a licence server.",
                "Restart the gateway; it uses its local licence again.");
        }
        var url = options.Value!;
        // Colons are stripped from the pin, so "AB:CD:…" and "ABCD…" give the same value. Validate
        // then checks URL and pin before any network call.
        var pin = options.CertificateSha256!.Replace(":", "", StringComparison.Ordinal);
        LeaseClientConfiguration.Validate(url, pin);
        try
        {
            // PairAsync gets the folder, port, URL, pairing code and pin; its result supplies the
            // URL and client key id shown.
            var paired = await LeaseClientConfiguration.PairAsync(directory, port, url, options.PairCode!, pin, cancellationToken);
            return new(CliExitCode.Ok, "license_client_paired", $"This gateway is paired with the licence server {paired.Url}.",
                "Restart the gateway; it then takes its licence and write seats from the licence server.", new { url = paired.Url, clientKeyId = paired.ClientKeyId });
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException here is a pairing refusal, reported with its own message and
            // the advice to create a new code.
            return new(CliExitCode.Rejected, "pairing_rejected", exception.Message, "Create a new pairing code on the licence server (`license pair --target license-server`); codes last 10 minutes and work once.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and HttpClient timeouts count as unreachable only while this caller's
            // token is not cancelled; a cancellation passes on to RunAsync.
            return new(CliExitCode.Unreachable, "license_server_unreachable", $"The licence server {url} could not be reached with the given certificate pin.",
                "Check the address, the port and the certificate SHA-256 the licence server shows, then retry.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(CliExitCode.Error, "license_dir_unavailable", $"The pairing could not be stored in {directory}: {exception.Message}", "Check the directory and its owner, then retry.");
        }
    }

    // ---------------------------------------------------------------- licence server (loopback admin listener)

    private static async Task<CliResult> LicenseServerAsync(LicenseCliOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        // The admin port comes from --admin-port or RuntimeTargetResolver's default; it also
        // selects which runtime record files are read.
        var adminPort = RuntimeTargetResolver.ResolveLicenseServerAdminPort(options.AdminPort, null);
        var directory = LicenseDirectory(options);
        string? secret;
        try
        {
            // An UnauthorizedAccessException means the record could not be opened by this account.
            // A null secret means no live, matching record was found.
            secret = FindAdminSecret(directory, adminPort);
        }
        catch (UnauthorizedAccessException)
        {
            return new(CliExitCode.Error, "admin_secret_unreadable", $"The licence server's runtime record in {directory} is readable by its own account only.",
                "Run the command as the account the licence server runs under.");
        }
        if (secret is null)
            return new(CliExitCode.ServiceNotRunning, "license_server_not_running", $"No licence server of {directory} runs with its admin listener on 127.0.0.1:{adminPort}.",
                "Start it with `license-server run` (naming the same --license-dir and --admin-port), then retry.");

        using var http = Loopback(adminPort, TimeSpan.FromSeconds(60));
        // The admin secret goes on every request this client sends.
        http.DefaultRequestHeaders.Add(AdminHeader, secret);
        try
        {
            switch (options.Command)
            {
                case "status":
                    // A licenseType string in the status answer marks the server as licensed;
                    // without it the exit is Unlicensed even on HTTP success.
                    return await AdminAsync(http, HttpMethod.Get, "v1/admin/status", null, cancellationToken, body =>
                        Text(body, "licenseType") is { } type
                            ? new(CliExitCode.Ok, "license_server_licensed", $"Licence server {Text(body, "serverId")}: floating licence {type}, {SeatText(body)}.", "Nothing to do.", body)
                            : new(CliExitCode.Unlicensed, "license_server_unlicensed", $"Licence server {Text(body, "serverId")} holds no valid floating licence.",
                                "Import a vendor-signed floating token with `license import <file> --target license-server`.", body));
                case "seats":
                    // seats reuses the status route and keeps only its seats object as data.
                    return await AdminAsync(http, HttpMethod.Get, "v1/admin/status", null, cancellationToken, body =>
                        new(CliExitCode.Ok, "license_server_seats", SeatText(body) + ".", "List the holders with `license leases`.", Property(body, "seats")));
                case "leases":
                    return await AdminAsync(http, HttpMethod.Get, "v1/admin/leases", null, cancellationToken, body =>
                        new(CliExitCode.Ok, "license_server_leases", $"{Count(body, "leases")} lease(s); {SeatText(body)}.", "Revoke one with `license release <leaseId>`.", body));
                case "release":
                    // Lease and client ids are escaped into the path, so a slash or space in the
                    // value stays inside one path segment.
                    return await AdminAsync(http, HttpMethod.Delete, "v1/admin/lease/" + Uri.EscapeDataString(options.Value!), null, cancellationToken, body =>
                        new(CliExitCode.Ok, "lease_revoked", $"Lease {options.Value} was revoked.", "Its holder loses the seat at its next heartbeat.", body));
                case "unpair":
                    return await AdminAsync(http, HttpMethod.Delete, "v1/admin/client/" + Uri.EscapeDataString(options.Value!), null, cancellationToken, body =>
                        new(CliExitCode.Ok, "client_unpaired", $"Client {options.Value} was unpaired; its leases were revoked.", "Pair it again with `license pair`.", body));
                case "pair":
                    return await PairAsync(http, options, cancellationToken);
                case "logs":
                    return await LogsAsync(http, options, output, cancellationToken);
                case "import":
                    // The floating import sends only the token, so a licence key in a JSON token
                    // file is ignored here; --force is forwarded as given.
                    var (token, _) = ReadTokenFile(options.Value!);
                    return await AdminAsync(http, HttpMethod.Post, "v1/admin/floating/import", new { token, force = options.Force }, cancellationToken, body =>
                        new(CliExitCode.Ok, "floating_imported", $"Floating licence import: {Text(body, "pool")}; {SeatText(body)}.", "Check it with `license status --target license-server`.", body));
                case "activate" when options.Offline:
                case "offline-request":
                    // The licence server answers with its signed request as JSON, which
                    // ServerOfflineRequest writes or shows verbatim.
                    return await AdminAsync(http, HttpMethod.Post, "v1/admin/floating/offline-request", new { licenseKey = options.Value }, cancellationToken, body =>
                        ServerOfflineRequest(body, options));
                case "activate":
                    return await AdminAsync(http, HttpMethod.Post, "v1/admin/floating/activate", new { licenseKey = options.Value, force = options.Force }, cancellationToken, body =>
                        new(CliExitCode.Ok, "floating_activated", "The licence server was activated.", "Check it with `license status --target license-server`.", body));
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(CliExitCode.ServiceNotRunning, "license_server_not_running", $"The licence server's admin listener on 127.0.0.1:{adminPort} does not answer.",
                "Start it with `license-server run`, then retry.");
        }
        // Commands that the switch does not handle fall through to the usage result; deactivate
        // and register were already refused by ResolveMode.
        return Usage(LicenseCliOptions.Usage);
    }

    private static CliResult ServerOfflineRequest(JsonElement body, LicenseCliOptions options)
    {
        // The whole answer is kept as raw JSON text. --output writes it plus a newline, replacing
        // the file; --quiet without --json prints just that text.
        var text = body.GetRawText();
        if (options.Output is { } path)
        {
            File.WriteAllText(path, text + Environment.NewLine);
            return new(CliExitCode.Ok, "offline_request_written", $"The licence server's signed activation request was written to {Path.GetFullPath(path)}.",
                "Take the file to the vendor portal, then import the floating token it gives you with `license import <file> --target license-server`.");
        }
        return new(CliExitCode.Ok, "offline_request", "The licence server's signed activation request:",
            "Take it to the vendor portal, then import the floating token it gives you with `license import <file> --target license-server`.",
            Quiet(options, text, body));
    }

    private static async Task<CliResult> PairAsync(HttpClient http, LicenseCliOptions options, CancellationToken cancellationToken)
    {
        // The info request is best effort: on a refusal info stays default and Text returns null
        // for it. The pin placeholder and port 5110 then take its place.
        JsonElement info = default;
        using (var response = await http.GetAsync("v1/admin/info", cancellationToken))
            if (response.IsSuccessStatusCode) info = await ReadJsonAsync(response, cancellationToken);
        return await AdminAsync(http, HttpMethod.Post, "v1/admin/pair-codes", new { name = options.Name }, cancellationToken, body =>
        {
            // The admin route wraps the service's answer ({code, expiresInSeconds, serverId}) in its own "code".
            var code = Text(body, "code") ?? (Property(body, "code") is { } inner ? Text(inner, "code") : null) ?? "";
            // The pin from the pair-code answer wins over the one from info; the placeholder is
            // printed when neither has one.
            var pin = Text(body, "certificateSha256") ?? Text(info, "certificateSha256") ?? "<certificate SHA-256>";
            var lanPort = Property(info, "lanPort") is { ValueKind: JsonValueKind.Number } port ? port.GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture) : "5110";
            // The next step is a full `license client set` line with this machine's name and the
            // LAN port; --quiet prints the code alone.
            return new(CliExitCode.Ok, "pairing_code", "One-time pairing code created (valid 10 minutes).",
                $"On the gateway machine run: license client set https://{Environment.MachineName}:{lanPort} --pair-code {code} --cert-sha256 {pin}",
                Quiet(options, code, new { code, certificateSha256 = pin, lanPort }));
        });
    }

    private static async Task<CliResult> LogsAsync(HttpClient http, LicenseCliOptions options, TextWriter output, CancellationToken cancellationToken)
    {
        // since starts from --since and becomes "1m" after the first round. Each later poll asks
        // for the last minute and relies on the deduplication below.
        var since = options.Since;
        var printed = new HashSet<string>(StringComparer.Ordinal);
        var lastStamp = "";
        while (true)
        {
            using var response = await http.GetAsync("v1/admin/log" + (since is null ? "" : "?since=" + Uri.EscapeDataString(since)), cancellationToken);
            if (!response.IsSuccessStatusCode) return await AdminFailureAsync(response, cancellationToken);
            var body = await ReadJsonAsync(response, cancellationToken);
            var entries = Property(body, "entries") is { ValueKind: JsonValueKind.Array } array
                ? array.EnumerateArray().Select(entry => entry.GetString() ?? "").ToList() : [];
            // Without --follow one request is made. --json returns the lines as data; text mode
            // prints them before the summary line.
            if (!options.Follow)
            {
                if (options.Json) return new(CliExitCode.Ok, "license_server_log", $"{entries.Count} log line(s).", "Follow it with `license logs --follow`.", new { entries });
                foreach (var line in entries) await output.WriteLineAsync(line);
                return new(CliExitCode.Ok, "license_server_log", $"{entries.Count} log line(s).", "Follow it with `license logs --follow`.");
            }
            // Lines begin with their UTC time stamp; print each once, in order.
            foreach (var line in entries)
            {
                // The stamp is the text before the first space, compared ordinally; a line without
                // a space is its own stamp.
                var stamp = line.Split(' ', 2)[0];
                // Example: lastStamp is T2 and "T2 b" is remembered, and a poll returns "T1 a",
                // "T2 b", "T3 c". The first is skipped (older stamp) and the second too (already
                // printed). "T3 c" is printed, the T2 lines leave the set, and lastStamp becomes
                // T3, so the set holds lines of the newest stamp only.
                if (string.CompareOrdinal(stamp, lastStamp) < 0 || !printed.Add(line)) continue;
                if (stamp != lastStamp) { printed.RemoveWhere(p => string.CompareOrdinal(p.Split(' ', 2)[0], stamp) < 0); lastStamp = stamp; }
                // With --json each followed line is printed as its own {"entry": …} object.
                await output.WriteLineAsync(options.Json ? JsonSerializer.Serialize(new { entry = line }) : line);
            }
            // Flushing after each round shows followed lines at once when output is buffered.
            await output.FlushAsync(cancellationToken);
            since = "1m";
            try
            {
                // Cancellation during the pause ends following with Ok. Cancellation during a
                // request instead propagates to RunAsync as "cancelled".
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return new(CliExitCode.Ok, "license_server_log", "Stopped following the log.", "Nothing to do.");
            }
        }
    }

    /// <summary>
    /// Admin calls share SendAsync but map refusals with AdminFailureAsync.
    /// </summary>
    private static Task<CliResult> AdminAsync(HttpClient http, HttpMethod method, string path, object? body, CancellationToken cancellationToken,
        Func<JsonElement, CliResult> success) => SendAsync(http, method, path, body, cancellationToken, success, AdminFailureAsync);

    /// <summary>The licence server's refusals (<c>{code, message, nextStep, …}</c>) as CLI results.</summary>
    private static async Task<CliResult> AdminFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await ReadJsonAsync(response, cancellationToken);
        var status = (int)response.StatusCode;
        // The code falls back to "http_<status>", with an underscore where the gateway mapping
        // uses "http-<status>".
        var code = Text(body, "code") ?? $"http_{status}";
        // The server's generic "See details." says nothing the CLI's own next step does not.
        var next = Text(body, "nextStep") is { } given && given != "See details." ? given : "Check the licence server log (`license logs`).";
        object? data = body.ValueKind == JsonValueKind.Object ? body : null;
        // A 404 with an object body is a missing item such as a lease; a non-object body means the
        // route is missing. A 409 suggests --force. A 502–504 whose code contains "unreachable" in
        // any case is about the vendor portal: 503 "portal_unreachable" exits Unreachable, while
        // 503 "busy" falls to the generic Error arm.
        return status switch
        {
            401 => new(CliExitCode.Rejected, "admin_unauthorized", "The licence server refused the admin secret.", "Run the command as the licence server's account, naming its --license-dir.", data),
            404 when body.ValueKind != JsonValueKind.Object => new(CliExitCode.Error, "not_found", $"The licence server does not offer {response.RequestMessage?.RequestUri?.AbsolutePath}.", "Check --admin-port; update the licence server.", data),
            404 => new(CliExitCode.Error, code, $"Not found on the licence server ({code}).", "List what it holds with `license leases`.", data),
            400 or 403 or 409 or 410 => new(CliExitCode.Rejected, code, $"The licence server refused ({status}): {code}.", status == 409 ? "Repeat with --force to accept the change." : next, data),
            >= 502 and <= 504 when code.Contains("unreachable", StringComparison.OrdinalIgnoreCase) => new(CliExitCode.Unreachable, code, $"The licence server could not reach the vendor portal ({code}).",
                "Check the server's network, or activate offline: `license activate <licence key> --offline --target license-server`.", data),
            _ => new(CliExitCode.Error, code, $"The licence server answered {status}: {code}.", next, data)
        };
    }

    /// <summary>
    /// The licence server's seat object uses "total" where the gateway's write seats use "max";
    /// without a seats object the text says so.
    /// </summary>
    private static string SeatText(JsonElement body) =>
        Property(body, "seats") is { ValueKind: JsonValueKind.Object } seats
            ? $"{Number(seats, "used")} of {Number(seats, "total")} seat(s) in use"
            : "no seat count";

    // ---------------------------------------------------------------- JSON helpers

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // An empty or non-JSON body yields a default element (kind Undefined) instead of an
        // exception, so the mappers always get a value to read.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text)) return default;
        try
        {
            using var document = JsonDocument.Parse(text);
            // Clone detaches the element from the document, which is disposed when this method
            // returns.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static JsonElement? Property(JsonElement element, string name)
    {
        // Names match ignoring case and the first match wins. Any non-object element, including
        // the default one, has no properties.
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }

    /// <summary>
    /// Only a JSON string counts: a number or null under that name gives null, just like a missing
    /// one.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// The raw JSON text keeps the number exactly as sent, with no numeric conversion; anything
    /// else shows "?".
    /// </summary>
    private static string Number(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value ? value.GetRawText() : "?";

    /// <summary>
    /// A missing or non-array value counts as zero.
    /// </summary>
    private static int Count(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Array } value ? value.GetArrayLength() : 0;

    // ---------------------------------------------------------------- admin secret

    /// <summary>
    /// The admin secret of the live licence server that published its runtime record for <paramref name="adminPort"/>
    /// in <paramref name="directory"/>; null when none runs. Only a protected record of a live process is used.
    /// </summary>
    internal static string? FindAdminSecret(string directory, int adminPort)
    {
        // The runtime folder sits inside the licence directory; without it no server has published
        // a record.
        var runtime = Path.Combine(directory, LicenseRuntimeIdentity.RuntimeDirectoryName);
        if (!Directory.Exists(runtime)) return null;
        var security = new LicenseRuntimeFileSecurity(null);
        // The accepted owners and writers are the account running the CLI plus the platform's
        // administrative accounts: Administrators and SYSTEM on Windows, root elsewhere.
        var trusted = new HashSet<string>(StringComparer.Ordinal) { security.ProcessOwner };
        if (security.Windows) trusted.UnionWith(["BUILTIN\\Administrators", "NT AUTHORITY\\SYSTEM"]);
        else trusted.Add("root");
        // Only records named for this admin port are read, in the order GetFiles returns them; the
        // first one that passes every check supplies the secret.
        foreach (var path in Directory.GetFiles(runtime, $"{adminPort}.*.rv-connect-runtime"))
        {
            // Read, format and inspection errors skip to the next file.
            // UnauthorizedAccessException is not caught and reaches LicenseServerAsync as
            // admin_secret_unreadable.
            try
            {
                // ReadWrite and Delete sharing lets the server rewrite or remove its record while
                // it is being read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var access = security.InspectFile(stream, path);
                // Inspection runs on the open stream before any parsing. A record over 8 KiB, a
                // link, an unprotected file, or one owned or writable by an account outside the
                // set is skipped.
                if (stream.Length > 8 * 1024 || access.IsLink || !access.Protected || !trusted.Contains(access.Owner) || access.Writers.Any(w => !trusted.Contains(w)))
                    continue;
                var record = JsonSerializer.Deserialize<LicenseRuntimeRecord>(stream, CliResult.JsonOptions);
                // The content must agree with the admin port and the requested folder, and its
                // process must still run.
                if (record is null || record.Port != adminPort || !RuntimeTargetResolver.SameLicenseDirectory(record.Directory, directory) || !IsLive(record))
                    continue;
                return record.Secret;
            }
            catch (Exception exception) when (exception is IOException or JsonException or LicenseRuntimeSecurityException) { }
        }
        return null;
    }

    /// <summary>
    /// A record is live when its process id exists, the process has not exited, and it started
    /// within one second (10,000,000 ticks) of the recorded start. A 0.3 s difference passes; a
    /// reused id whose process started minutes later fails. A missing process or an unreadable
    /// start time counts as not live.
    /// </summary>
    private static bool IsLive(LicenseRuntimeRecord record)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(record.Pid);
            // Another process reads the start time with jitter on Linux (boot time is derived anew per read): a second's
            // tolerance still tells a reused process id apart.
            return !process.HasExited
                && Math.Abs(process.StartTime.ToUniversalTime().Ticks - record.ProcessStartTicks) < TimeSpan.TicksPerSecond;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return false;
        }
    }
}
