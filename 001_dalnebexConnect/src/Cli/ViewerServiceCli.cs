/*
 * Parses command-line arguments for service management into a record of stop/start intent, start
 * options, a readiness wait and a list of forwarded gateway arguments, and supplies an HTTP client
 * wrapper for the shared service. Parse walks argv once. Management switches take no value and are
 * deduplicated after aliases are normalized; valued gateway options may appear at most once.
 * Cross-flag rules are checked after the walk. On the client side, RequireSuccessAsync turns a
 * failed response into an exception with the best message it can find, and HealthyAsync probes the
 * service and reports the result as a boolean.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Cli;

/// <summary>
/// Parsed live-service management arguments. Selected gateway arguments are kept in order.
/// </summary>
public sealed record ViewerServiceCliOptions(
    bool Stop, ViewerServiceStartOptions? Start, TimeSpan WaitReady, IReadOnlyList<string> GatewayArguments)
{
    /// <summary>Whether argv explicitly requests service management.</summary>
    public static bool IsInvocation(string[] args) =>
        args.Any(a => a.Split('=', 2)[0] is var name &&
            (name == caa.fqz.BsZ() || name == caa.fqz.Bsz() || name == caa.fqz.BTA() || name == caa.fqz.BTa()));

    /// <summary>Parses the exclusive management grammar and rejects ambiguous or duplicate flags.</summary>
    public static ViewerServiceCliOptions Parse(string[] args)
    {
        // Holds management switches under their canonical name, so a switch and its alias collide
        // as duplicates.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Valued options keyed by the name as typed; ordinal comparison makes names
        // case-sensitive.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var gatewayArguments = new List<string>();

        for (int index = 0; index < args.Length; index++)
        {
            string raw = args[index];
            // Only the first '=' splits, so an inline value may itself contain '='.
            var separator = raw.IndexOf('=');
            string name = separator < 0 ? raw : raw[..separator];
            bool isManagement = name == caa.fqz.BsZ() || name == caa.fqz.Bsz() || name == caa.fqz.BTA() ||
                name == caa.fqz.BTa() || name == caa.fqz.BTB();

            if (isManagement)
            {
                string normalized = name == caa.fqz.BTA() ? caa.fqz.BsZ()
                    : name == caa.fqz.BTa() ? caa.fqz.Bsz() : name;
                // Management switches reject an inline value and a repeat, including a repeat
                // spelled through the alias.
                if (separator >= 0 || !names.Add(normalized))
                    throw new ArgumentException(caa.fqz.BSq() + normalized);
                continue;
            }

            bool isGateway = name == caa.fqz.Bqz() || name == caa.fqz.BSt() || name == caa.fqz.BSU() ||
                name == caa.fqz.BSu() || name == caa.fqz.BGb() || name == caa.fqz.BKO() ||
                name == caa.fqz.pr() || name == caa.fqz.BKN();
            // Any other token, including a bare positional argument, is rejected here.
            if (!isGateway)
                throw new ArgumentException(caa.fqz.BTb() + name);

            string value;
            if (separator < 0)
            {
                // Without '=', the next argument is taken as the value unless it starts with the
                // flag prefix.
                index++;
                value = index < args.Length && !args[index].StartsWith(caa.fqz.pS(), StringComparison.Ordinal)
                    ? args[index] : caa.fqz.Ex();
            }
            else
            {
                value = raw[(separator + 1)..];
            }

            // Rejects a blank value and a second occurrence of the same option.
            if (string.IsNullOrWhiteSpace(value) || !values.TryAdd(name, value))
                throw new ArgumentException(caa.fqz.BST() + name);

            // Only these four options are forwarded, as name/value pairs in the order given.
            if (name == caa.fqz.BGb() || name == caa.fqz.BKO() || name == caa.fqz.pr() || name == caa.fqz.BKN())
            {
                gatewayArguments.Add(name);
                gatewayArguments.Add(value);
            }
        }

        bool stop = names.Contains(caa.fqz.Bsz());
        // Exactly one of the two canonical switches must be present; neither or both fails.
        if (stop == names.Contains(caa.fqz.BsZ()))
            throw new ArgumentException(caa.fqz.BTC());
        // Stopping forbids the extra management switch and the start-only valued options.
        if (stop && (names.Contains(caa.fqz.BTB()) || values.Keys.Any(k =>
                k == caa.fqz.Bqz() || k == caa.fqz.BSt() || k == caa.fqz.BSU() || k == caa.fqz.BSu())))
            throw new ArgumentException(caa.fqz.BTc());
        // Starting requires this option.
        if (!stop && !values.ContainsKey(caa.fqz.Bqz()))
            throw new ArgumentException(caa.fqz.BTD());

        string? platform = values.GetValueOrDefault(caa.fqz.BSU());
        // The platform value, when given, must be one of three accepted strings.
        if (!(platform is null || platform == caa.fqz.BTd() || platform == caa.fqz.BTE() || platform == caa.fqz.BTe()))
            throw new ArgumentException(caa.fqz.BTF());

        double seconds = 120;
        // The default of 120 seconds applies when the option is absent. Milliseconds must stay
        // below uint.MaxValue - 1, which gives a limit near 4294967.29 seconds. NaN, infinity,
        // zero and negative values fail.
        if (values.TryGetValue(caa.fqz.BSu(), out var wait) &&
            (!double.TryParse(wait, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ||
             !double.IsFinite(seconds) || seconds <= 0 || seconds * 1000 > uint.MaxValue - 1))
            throw new ArgumentException(caa.fqz.BTf());

        return new ViewerServiceCliOptions(
            stop,
            new ViewerServiceStartOptions(
                values.GetValueOrDefault(caa.fqz.Bqz()), values.GetValueOrDefault(caa.fqz.BSt()), platform,
                names.Contains(caa.fqz.BTB()) ? true : null),
            TimeSpan.FromSeconds(seconds),
            gatewayArguments);
    }
}

/// <summary>
/// Client that manages the shared service over HTTP.
/// </summary>
public sealed partial class ViewerServiceCli(
    HttpClient client,
    IDetachedGatewayLauncher launcher,
    TimeProvider? clock = null,
    bool? supportedPlatform = null)
{
    private readonly HttpClient _client = client;
    private readonly IDetachedGatewayLauncher _launcher = launcher;
    private readonly bool? _supportedPlatform = supportedPlatform;
    /// <summary>
    /// The system clock is used when none is injected.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public bool StartedService { get; private set; }

    /// <summary>
    /// Maps known reason codes to user-facing text. An unknown reason is returned unchanged, and
    /// null gets a default message.
    /// </summary>
    private static string FailureMessage(string? reason)
    {
        if (reason == caa.fqz.BmF())
            return caa.fqz.Bsu();
        if (reason == caa.fqz.Bmi())
            return caa.fqz.BsV();
        if (reason == caa.fqz.BsT())
            return caa.fqz.Bsv();
        if (reason == caa.fqz.Bst())
            return caa.fqz.BsW();
        if (reason == caa.fqz.BsU())
            return caa.fqz.Bsw();
        if (reason == caa.fqz.BNE())
            return caa.fqz.BsX();
        if (reason == caa.fqz.BmZ())
            return caa.fqz.Bsx();
        if (reason == caa.fqz.Bmz())
            return caa.fqz.BsY();
        return reason ?? caa.fqz.Bsy();
    }

    private static async Task RequireSuccessAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
            return;

        string? message = null;
        try
        {
            using (var document = await response.Content.ReadFromJsonAsync<JsonDocument>(token))
            {
                // Uses the first string-valued property among three keys, checked in that order;
                // non-object bodies yield no message.
                message = document?.RootElement is { ValueKind: JsonValueKind.Object } body
                    ? new[] { caa.fqz.ape(), caa.fqz.WT(), caa.fqz.aBk() }
                        .Select(key => body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                            ? value.GetString() : null)
                        .FirstOrDefault(value => value is not null)
                    : null;
            }
        }
        catch (JsonException) { }

        // Malformed JSON is swallowed above. With no message found, a 501 status gets a distinct
        // default from other failures.
        throw new ServiceCliException(message ?? ((int)response.StatusCode == 501
            ? caa.fqz.UD() : caa.fqz.CHE()));
    }

    /// <summary>
    /// Returns false when the request fails, the status is non-success, the body is not JSON, or
    /// the body lacks the required property plus one of two alternates. A timeout not caused by the
    /// caller's token also returns false. Cancellation through the caller's token still propagates.
    /// </summary>
    private async Task<bool> HealthyAsync(CancellationToken token)
    {
        try
        {
            using var response = await _client.GetAsync(caa.fqz.Su(), token);
            if (!response.IsSuccessStatusCode)
                return false;
            using var document = await response.Content.ReadFromJsonAsync<JsonDocument>(token);
            return document?.RootElement is { ValueKind: JsonValueKind.Object } body &&
                body.TryGetProperty(caa.fqz.wR(), out _) &&
                (body.TryGetProperty(caa.fqz.tg(), out _) ||
                 body.TryGetProperty(caa.fqz.CHd(), out _));
        }
        catch (HttpRequestException) { return false; }
        catch (JsonException) { return false; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Private exception type carrying the message chosen by RequireSuccessAsync.
    /// </summary>
    private sealed class ServiceCliException(string message) : Exception(message);
}
