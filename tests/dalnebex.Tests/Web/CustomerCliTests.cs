/*
 * Drives the customer command line, CustomerCli.RunMainAsync, with argument arrays, a reader for
 * key input and a StringWriter whose text must start with an expected code before a colon. Exit
 * codes are compared as CliExitCode integers. The apply and admin commands run against a gateway
 * host whose portal option points at CustomerPortalStandIn, which these tests expect to refuse
 * every key. Refusal works out the expected refusal code from the host's hardware fingerprint, so
 * the same assertions hold whether or not the machine yields a valid fingerprint. A theory checks
 * CustomerCliOptions.Parse and RunMainAsync on the same argument lines, against an address where
 * no gateway answers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Protocols.Festo;
using dalnebex.Stubs.Servers.CustomerPortal;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Web;

/// <summary>
/// The customer verbs of <c>Main</c> (<c>apply update</c>, <c>admin …</c>) against the composed host and the refusing
/// customer portal, and the FestoRscHost self-test flag against the host program's stand-in.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class CustomerCliTests
{
    /// <summary>
    /// The key is stored in CustomerKeyStore or fed as an input line. It starts with ak_, the
    /// prefix the gateway demands, as the usage-error case at the end of the admin test shows.
    /// </summary>
    private const string Key = "ak_Press4Line7Cell9Robot2Weld5";

    /// <summary>
    /// The expected code once a key is present is "invalid_key" when the host's fingerprint is
    /// valid, and "missing_environment_fingerprint" otherwise.
    /// </summary>
    private static string Refusal(GatewayHost host) =>
        host.Service<HardwareFingerprint>().GetFingerprint().IsValid ? "invalid_key" : "missing_environment_fingerprint";

    [Fact]
    public async Task ApplyUpdate_WithoutAndWithAKey_IsRefusedAndTheTargetStaysUntouched()
    {
        await using var portal = await CustomerPortalStandIn.StartAsync();
        // The portal option goes in as a host argument, so the gateway's portal calls reach the
        // portal started on the line above.
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--dalnebex:plc:portal={portal.BaseUri}"]);
        // The target folder sits inside the host root and is never created beforehand, so the
        // final Directory.Exists check shows that neither refused run wrote anything there.
        var target = Path.Combine(host.Root, "repo");
        string[] apply = ["apply", "update", "--project", "press-line", "--target", target];

        var output = new StringWriter();
        // With no key stored yet, the run stops before any portal call: the exit is Unlicensed and
        // the output starts with "missing_key: ".
        Assert.Equal((int)CliExitCode.Unlicensed, await CustomerCli.RunMainAsync(apply, TextReader.Null, output, host.Client.BaseAddress));
        Assert.StartsWith("missing_key: ", output.ToString());

        // Setting the key directly on the service skips the admin login path, so this second run
        // gets as far as the portal's refusal.
        host.Service<CustomerKeyStore>().Set(Key);
        output = new StringWriter();
        Assert.Equal((int)CliExitCode.Unlicensed, await CustomerCli.RunMainAsync(apply, TextReader.Null, output, host.Client.BaseAddress));
        Assert.StartsWith(Refusal(host) + ": ", output.ToString());
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task Admin_LoginDevLoginAndRequirePro_SaveTheKeyAndMeetThePortalsRefusal()
    {
        await using var portal = await CustomerPortalStandIn.StartAsync();
        await using var host = await GatewayHost.StartAsync(extraArgs: [$"--dalnebex:plc:portal={portal.BaseUri}"]);
        // Each case passes the key either as the trailing argument (require-pro with a key) or as
        // one input line. All four must exit Rejected with the same refusal text.
        foreach (var (args, input) in new[]
        {
            (new[] { "admin", "login" }, Key + "\n"),
            (["admin", "dev-login"], Key + "\n"),
            (["admin", "require-pro", Key], ""),
            (["admin", "require-pro"], Key + "\n"),
        })
        {
            var output = new StringWriter();
            Assert.Equal((int)CliExitCode.Rejected, await CustomerCli.RunMainAsync(args, new StringReader(input), output, host.Client.BaseAddress));
            Assert.StartsWith(Refusal(host) + ": The customer portal did not accept the key.", output.ToString());
        }
        // The refused login still leaves the key saved (hasKey true), but not bound to a licence,
        // and the licence state stays "missing".
        var status = await host.Client.GetFromJsonAsync<JsonElement>("/api/customer/key");
        Assert.True(status.GetProperty("hasKey").GetBoolean());
        Assert.False(status.GetProperty("licenseBound").GetBoolean());
        Assert.Equal("missing", (await host.Client.GetFromJsonAsync<JsonElement>("/api/license/status")).GetProperty("state").GetString());

        // A key not shaped like a customer key is the gateway's 400, reported as a usage error.
        var wrong = new StringWriter();
        Assert.Equal((int)CliExitCode.Usage, await CustomerCli.RunMainAsync(["admin", "login"], new StringReader("rv_cust_short\n"), wrong, host.Client.BaseAddress));
        Assert.Contains("Keys start with ak_.", wrong.ToString());
    }

    [Fact]
    public async Task FestoSelfTestFlag_RunsTheBundledHostsSelfTest()
    {
        // The self-test launches the executable named by DefaultStartInfo. On platforms other than
        // Windows, the user execute bit is added first so that the file can be started.
        var exe = FestoRscHostClient.DefaultStartInfo().FileName;
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        // The self-test flag alone returns 0. Any run that also carries --urls, with or without
        // the flag, returns null.
        Assert.Equal(0, await dalnebex.Connect.Program.RunCustomerCliAsync([Names.FlagSelfTest]));
        Assert.Null(await dalnebex.Connect.Program.RunCustomerCliAsync([Names.FlagSelfTest, "--urls", "http://127.0.0.1:0"]));
        Assert.Null(await dalnebex.Connect.Program.RunCustomerCliAsync(["--urls", "http://127.0.0.1:0"]));
    }

    [Theory]
    [InlineData("apply update", "apply update")]
    [InlineData("apply update --project P --target /t", "apply update")]
    [InlineData("admin require-pro", "admin require-pro")]
    [InlineData("admin require-pro ak_x", "admin require-pro")]
    [InlineData("admin dev-login", "admin dev-login")]
    [InlineData("apply", null)]
    [InlineData("apply update --project", null)]
    [InlineData("apply update --project P --project Q", null)]
    [InlineData("apply update --project .hidden", null)]
    [InlineData("apply update --target --project", null)]
    [InlineData("apply update --force x", null)]
    [InlineData("admin login extra", null)]
    [InlineData("admin require-pro a b", null)]
    [InlineData("admin logout", null)]
    public async Task Rules_ParsingUsageAndUnreachableGateway(string line, string? parsed)
    {
        // Splitting on single spaces gives the arguments exactly as written; for example, "apply
        // update --project P --target /t" becomes six arguments.
        var args = line.Split(' ');
        var output = new StringWriter();
        // Nothing listens on port 9 of the loopback: a well-formed verb reports the gateway as not running.
        var exit = await CustomerCli.RunMainAsync(args, new StringReader(Key + "\n"), output, new Uri("http://127.0.0.1:9"));
        // A null expectation marks a malformed line: Parse must throw ArgumentException or
        // IOException, and the run must exit Usage and print the usage text. Otherwise Parse's
        // ToString is just the verb pair, with options and key left out. The run then gets past
        // parsing and fails on the connection with ServiceNotRunning.
        if (parsed is null)
        {
            Assert.True(Record.Exception(() => CustomerCliOptions.Parse(args)) is ArgumentException or IOException);
            Assert.Equal((int)CliExitCode.Usage, exit);
            Assert.Contains(CustomerCli.Usage, output.ToString());
        }
        else
        {
            Assert.Equal(parsed, CustomerCliOptions.Parse(args).ToString());
            Assert.Equal((int)CliExitCode.ServiceNotRunning, exit);
            Assert.StartsWith("service_unreachable: ", output.ToString());
        }
    }
}
