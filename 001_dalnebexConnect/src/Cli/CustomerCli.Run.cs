/*
 * Runs the customer verbs against the gateway over HTTP and turns every handled outcome into one
 * printed CliResult and an exit code. RunMainAsync parses the options, then takes one of two
 * paths. It either posts a customer key and judges the portal's validation answer, or runs a
 * delivery sync. The sync may stop at a preview, ask on the input reader, and run a second time
 * with a confirmation. Option parsing, connection and IO failures are caught in RunMainAsync
 * itself. ReadError and Write are the shared helpers for a refused key and for printing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Delivery;

namespace dalnebex.Connect.Cli;

public sealed partial class CustomerCli
{
    /// <summary>
    /// This text is the next step of the usage and key refusals, so the specific message prints
    /// first and this line follows it.
    /// </summary>
    public const string Usage = "Use: apply update [--project <name>] [--target <repo>] | admin require-pro [<customer key>] | admin login | admin dev-login.";

    /// <summary>
    /// Entry of the customer verbs from <c>Main</c> against the running gateway (<c>RV_CONNECT_SERVICE_URL</c>, else
    /// the default loopback URL): <c>apply update</c> syncs the delivery repositories into the target repository
    /// (a project sync shows its preview and asks first); <c>admin login|dev-login</c> saves the customer key read
    /// from <paramref name="input"/>; <c>admin require-pro [key]</c> does the same and succeeds only when the portal
    /// grants the key a commercial entitlement. Every answer is the gateway's and the customer portal's.
    /// </summary>
    public static async Task<int> RunMainAsync(string[] args, TextReader input, TextWriter output, Uri? gateway = null,
        CancellationToken token = default)
    {
        // An ArgumentException or IOException from parsing ends the run with the Usage exit code
        // and the exception's message; other exceptions are not caught here.
        CustomerCliOptions options;
        try
        {
            options = CustomerCliOptions.Parse(args);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException)   // IOException: a bad project name
        {
            return Write(output, new(CliExitCode.Usage, "usage", exception.Message, Usage));
        }
        // The base address is the gateway argument, else RV_CONNECT_SERVICE_URL, else
        // Program.DefaultUrl. The client has no timeout of its own, so a long sync ends only when
        // the gateway answers or the token is cancelled.
        using var http = new HttpClient
        {
            BaseAddress = gateway ?? new Uri(Environment.GetEnvironmentVariable("RV_CONNECT_SERVICE_URL") ?? Program.DefaultUrl),
            Timeout = Timeout.InfiniteTimeSpan
        };
        try
        {
            if (options.Area == "admin")
            {
                // A key on the command line wins; otherwise ReadKey reads one from input. A
                // missing key is posted as an empty string, so the gateway's answer decides the
                // outcome.
                var key = options.Key ?? await ReadKey(input, token) ?? string.Empty;
                // The key is posted as {"key": …}. A non-success status ends with invalid_key and
                // the text ReadError extracts.
                using var response = await http.PostAsJsonAsync("api/customer/key", new { key }, token);
                if (!response.IsSuccessStatusCode)
                    return Write(output, new(CliExitCode.Usage, "invalid_key", await ReadError(response, token), Usage));
                using var body = await response.Content.ReadFromJsonAsync<JsonDocument>(token);
                var root = body!.RootElement;
                // The answer may nest its result under "validation"; without that property the
                // root itself is read. Only a JSON true counts as commercial, so a missing field
                // or the string "true" does not.
                var validation = root.TryGetProperty("validation", out var v) ? v : root;
                var status = validation.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                var commercial = validation.TryGetProperty("commercial", out var c) && c.ValueKind == JsonValueKind.True;
                // Any status other than the value caa.fqz.asI() returns is a rejection, reported
                // with that status as code and the whole answer as data.
                if (status != caa.fqz.asI())
                    return Write(output, new(CliExitCode.Rejected, status, "The customer portal did not accept the key.", "Check the key in the customer portal, then retry.", root));
                // require-pro adds a second condition after acceptance; login and dev-login
                // succeed without a commercial entitlement.
                if (options.Command == "require-pro" && !commercial)
                    return Write(output, new(CliExitCode.Unlicensed, CliRejectionCodes.LicenseRequiredForProEvents, "The key has no commercial (Pro) entitlement.", "Use a key with a commercial entitlement.", root));
                return Write(output, new(CliExitCode.Ok, status, "The customer key is saved and active.", "Run `apply update`.", root));
            }

            // The first pass sends no confirmation. Only when its status equals caa.fqz.CCN() and
            // it carries a preview is the preview shown. After an explicit yes, a second pass
            // carries Confirmation(preview).
            var result = await ReadSyncProgressAsync(http, options.Target!, options.Project!, null, output, token);
            if (result.Status == caa.fqz.CCN() && result.Preview is { } preview)
            {
                await PrintPreview(preview, output);
                await output.WriteLineAsync("Apply these changes? [y/N]");
                // Only "y" in any case, after trimming, confirms. An empty line, any other word or
                // end of input (null) exits with Error and changes nothing.
                if (!string.Equals((await input.ReadLineAsync(token))?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
                    return Write(output, new(CliExitCode.Error, result.Status, "Nothing was changed.", "Run `apply update` again to apply."));
                result = await ReadSyncProgressAsync(http, options.Target!, options.Project!, Confirmation(preview), output, token);
            }
            // The status of the last pass decides. Any status other than caa.fqz.asI() exits
            // Unlicensed, including one that again asks for a preview.
            return result.Status == caa.fqz.asI()
                ? Write(output, new(CliExitCode.Ok, result.Status, "The delivery is applied.", "Open the target repository."))
                : Write(output, new(CliExitCode.Unlicensed, result.Status, "The delivery was not applied.", "Check the customer key (`admin login`), then retry."));
        }
        catch (HttpRequestException exception)
        {
            // With no StatusCode the request got no HTTP answer, which is reported as the service
            // not running; with a status, an answer arrived and was refused.
            return Write(output, exception.StatusCode is null
                ? new(CliExitCode.ServiceNotRunning, "service_unreachable", exception.Message, "Start dalnebex Connect, then retry.")
                : new(CliExitCode.Error, "service_error", exception.Message, "Check the command's options, then retry."));
        }
        catch (IOException exception)
        {
            // A parsing IOException was handled above, so this one arose during the key or sync
            // work. IsGitToolsError picks the Git hint from the message text.
            return Write(output, new(CliExitCode.Error, "sync_failed", exception.Message,
                IsGitToolsError(exception.Message) ? "Install Git, then retry." : "See customer-delivery.log."));
        }
    }

    /// <summary>
    /// Returns the string "error" of a JSON object body if present, else the raw body text, with
    /// non-JSON text returned as it stands. A blank body gives a status sentence: an empty 400
    /// answer yields "The gateway answered 400.".
    /// </summary>
    private static async Task<string> ReadError(HttpResponseMessage response, CancellationToken token)
    {
        var text = await response.Content.ReadAsStringAsync(token);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                return error.GetString()!;
        }
        catch (JsonException)
        {
        }
        return string.IsNullOrWhiteSpace(text) ? $"The gateway answered {(int)response.StatusCode}." : text;
    }

    /// <summary>
    /// Prints the plain-text form and returns the exit code as an int, so every branch can end with
    /// return Write(...).
    /// </summary>
    private static int Write(TextWriter output, CliResult result)
    {
        output.WriteLine(result.Format(json: false));
        return (int)result.ExitCode;
    }
}
