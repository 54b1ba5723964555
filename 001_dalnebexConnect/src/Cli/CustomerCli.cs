using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using dalnebex.Connect.Core;
using dalnebex.Connect.Delivery;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Cli;

public sealed partial class CustomerCli
{
    /// <summary>
    /// The match is an ordinal prefix test. A message that starts with one of the three fixed texts
    /// counts even if more detail follows. Any other message returns false, including one that
    /// differs only in letter case.
    /// </summary>
    internal static bool IsGitToolsError(string message) =>
        new[] { "Cloning the customer delivery repository failed.", "Pulling the customer delivery repository failed.", "Git is required to edit customer input content." }
            .Any(prefix => message.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Posts the sync request and reads the reply as newline-delimited JSON, with one
    /// RepoSyncProgress per line. Progress lines are echoed until a line carries an error or a
    /// result.
    /// </summary>
    internal static async Task<RepoSyncResult> ReadSyncProgressAsync(
        HttpClient http,
        string target,
        string project,
        string? confirmation,
        TextWriter output,
        CancellationToken token,
        TimeSpan? overallTimeout = null)
    {
        using CancellationTokenSource overall = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels when the caller's token fires or when the overall timeout
        // elapses. With no timeout given, the limit is 30 minutes.
        overall.CancelAfter(overallTimeout ?? TimeSpan.FromMinutes(30));
        CancellationToken streamToken = overall.Token;

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, "api/customer/sync/stream")
            {
                Content = JsonContent.Create(new { Target = target, Project = project, Confirmation = confirmation })
            };

            using HttpResponseMessage response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                streamToken);
            // Because only headers were awaited, lines are read as they arrive rather than after
            // the whole body is buffered. A non-success status throws HttpRequestException before
            // any line is read.
            response.EnsureSuccessStatusCode();
            await using Stream stream = await response.Content.ReadAsStreamAsync(streamToken);
            using StreamReader reader = new(stream);
            // ReadLineAsync returns null at the end of the stream, which ends the loop.
            while (await reader.ReadLineAsync(streamToken) is { } line)
            {
                // A line containing the JSON literal null deserializes to null and is rejected
                // here. Malformed JSON throws JsonException, which this method does not catch.
                RepoSyncProgress update = JsonSerializer.Deserialize<RepoSyncProgress>(line, JsonSerializerOptions.Web)
                    ?? throw new IOException("The local Connect service returned an invalid sync response.");
                // Within one update, progress is printed first, then the error is checked, then
                // the result. So an update that carries both progress and an error still shows its
                // progress.
                if (update.Progress is not null)
                {
                    await output.WriteLineAsync(SecretRedactor.Redact(update.Progress));
                }

                // An error wins over a result carried in the same update.
                if (update.Error is not null)
                {
                    throw new IOException(update.Error);
                }

                if (update.Result is not null)
                {
                    return update.Result;
                }
            }

            // Reached only when the stream ends without any line carrying an error or a result.
            throw new IOException("The local Connect service returned an invalid sync response.");
        }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested && overall.IsCancellationRequested)
        {
            // The filter converts only cancellation caused by the timeout. If the caller's own
            // token fired, the OperationCanceledException propagates unchanged.
            throw new IOException("Customer delivery repository sync did not finish within the safety timeout; see customer-delivery.log.", exception);
        }
    }

    /// <summary>
    /// Produces uppercase hex of the SHA-256 of the preview's web-style JSON. The value changes
    /// whenever any serialized field of the preview changes.
    /// </summary>
    internal static string Confirmation(SyncPreview preview) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(preview, JsonSerializerOptions.Web)));

    /// <summary>
    /// Writes overwrite paths prefixed "+ " first, then delete paths prefixed "- ". Each line
    /// passes through the redactor.
    /// </summary>
    private static async Task PrintPreview(SyncPreview preview, TextWriter output)
    {
        foreach (string path in preview.Overwrite)
        {
            await output.WriteLineAsync(SecretRedactor.Redact("+ " + path));
        }

        foreach (string path in preview.Delete)
        {
            await output.WriteLineAsync(SecretRedactor.Redact("- " + path));
        }
    }

    private static async Task<string?> ReadKey(TextReader input, CancellationToken token)
    {
        // Line reading is used when the reader is not the console or when input is redirected.
        // Otherwise keys are read one by one without echo.
        if (input != Console.In || Console.IsInputRedirected)
        {
            return await input.ReadLineAsync(token);
        }

        StringBuilder key = new();
        while (true)
        {
            // Cancellation is checked only between keys. Console.ReadKey blocks, so a cancel takes
            // effect only after the next key press.
            token.ThrowIfCancellationRequested();
            ConsoleKeyInfo value = Console.ReadKey(intercept: true);
            if (value.Key == ConsoleKey.Enter)
            {
                return key.ToString();
            }

            if (value.Key == ConsoleKey.Backspace)
            {
                // Backspace on an empty buffer is ignored.
                if (key.Length > 0)
                {
                    key.Length--;
                }

                continue;
            }

            // Control characters such as Tab or Escape are dropped rather than added to the text.
            if (!char.IsControl(value.KeyChar))
            {
                key.Append(value.KeyChar);
            }
        }
    }
}

public sealed class DetachedGatewayLauncher : IDetachedGatewayLauncher
{
    public const string ChildArgument = "--ViewerServiceCliChild=true";

    /// <summary>
    /// Relaunches the current executable as a hidden child that receives the gateway arguments
    /// followed by ChildArgument.
    /// </summary>
    public IDetachedGatewayProcess Start(IReadOnlyList<string> gatewayArguments)
    {
        string executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The running dalnebex Connect process path could not be resolved.");
        ProcessStartInfo startInfo = new(executable)
        {
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.CurrentDirectory
        };
        // Under the dotnet host, the process path is dotnet itself. The assembly path therefore
        // goes first, giving dotnet, then the assembly path, then the gateway arguments, then
        // ChildArgument.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            startInfo.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        foreach (string argument in gatewayArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // ChildArgument is always added last, after the caller's arguments.
        startInfo.ArgumentList.Add(ChildArgument);
        return new DetachedProcess(Process.Start(startInfo)
            ?? throw new InvalidOperationException("The detached Connect child process could not be started."));
    }

    private sealed class DetachedProcess : IDetachedGatewayProcess
    {
        private readonly Process process;

        public DetachedProcess(Process process) => this.process = process;

        /// <summary>
        /// Kills the child together with its descendants, but only if the child has not already
        /// exited.
        /// </summary>
        public void KillTree()
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }

        /// <summary>
        /// Releases the process handle without stopping the child.
        /// </summary>
        public void Dispose() => process.Dispose();
    }
}

/// <summary>
/// Builds the licensing and customer-delivery objects against one directory. Fingerprint, License
/// and CustomerKeys are shared among the clients.
/// </summary>
public sealed class DirectLicenseSession : IDisposable
{
    private readonly HttpClient portal;
    private readonly HttpClient customerPortal;

    public LicenseStore Store { get; }
    public LicenseService License { get; }
    public HardwareFingerprint Fingerprint { get; }
    public LicenseActivationClient Activation { get; }
    public IConfiguration Configuration { get; }
    public CustomerKeyStore CustomerKeys { get; }
    public CustomerKeyClient Customer { get; }
    public RepoSync Repos { get; }

    public DirectLicenseSession(
        string directory,
        IConfiguration? configuration = null,
        HardwareFingerprint? fingerprint = null,
        IReadOnlyDictionary<string, string>? publicKeys = null,
        HttpClient? portal = null,
        ILicenseClock? clock = null)
    {
        // Without explicit configuration, settings come from an optional appsettings.json in the
        // application base directory and from environment variables. The environment variables
        // override the file because they are added later.
        Configuration = configuration ?? new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        Fingerprint = fingerprint
            ?? new HardwareFingerprint(HardwareInfoProviderFactory.CreateForOs());
        Store = new LicenseStore(new NullLogger<LicenseStore>(), clock, directory, publicKeys, Fingerprint);
        License = new LicenseService(Store, new NullLogger<LicenseService>());
        LicenseActivationOptions portalOptions = new(Configuration);
        this.portal = portal ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });
        // The trailing slash is trimmed and "/api/" appended, so a portal path ending in "/x" or
        // "/x/" both become "/x/api/". A caller-supplied client also has its BaseAddress and
        // Timeout overwritten, so it must not have sent requests yet.
        this.portal.BaseAddress = new Uri(portalOptions.PortalBaseUri.AbsoluteUri.TrimEnd('/') + "/api/");
        this.portal.Timeout = portalOptions.Timeout;
        CustomerKeys = new CustomerKeyStore(directory);
        CustomerKeyOptions customerOptions = new(Configuration);
        // Unlike the activation portal client, this client has a fixed 15-second timeout and
        // always belongs to this session.
        customerPortal = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            BaseAddress = customerOptions.Portal,
            Timeout = TimeSpan.FromSeconds(15)
        };
        Customer = new CustomerKeyClient(customerPortal, CustomerKeys, Fingerprint, License);
        // Customer must already exist here, because both RepoSync and LicenseActivationClient take
        // it.
        Repos = new RepoSync(
            PlatformPaths.ResolveDataRoot(Configuration),
            Customer,
            CustomerKeys,
            new GitDeliverySource(Configuration, customerOptions, CustomerKeys));
        Activation = new LicenseActivationClient(this.portal, Fingerprint, License, Customer, CustomerKeys);
        // Initialization runs last, after every component is wired.
        License.Initialize(null);
    }

    public void Dispose()
    {
        // Disposes License and both HttpClients, including a caller-supplied portal client. The
        // other components are left undisposed.
        License.Dispose();
        portal.Dispose();
        customerPortal.Dispose();
    }
}
