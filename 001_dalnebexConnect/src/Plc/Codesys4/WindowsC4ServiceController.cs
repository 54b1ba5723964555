using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>The real <see cref="IServiceController"/> on Windows: Service Control Manager access goes through
/// System.Management WMI (`Win32_Service` PathName for the image, `StartService`/`StopService` request fields) - no
/// COM/service-handle P/Invoke. The image path comes from PathName's (optionally quoted) executable part
/// and its version from the PE version resource; images that do not exist fail loudly.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsC4ServiceController : IServiceController
{
    public bool IsAdministrator
    { get { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }

    public Task<C4ServiceInfo> InspectAsync(string serviceName, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        using ManagementObject svc = Find(serviceName);
        var pathName = (string)svc["PathName"];
        // Group 1 takes a quoted path, which may contain spaces, and group 2 takes the first
        // whitespace-free token; arguments after it are dropped. For example, "\"C:\\Program
        // Files\\A\\b.exe\" -x" gives C:\Program Files\A\b.exe.
        Match match = Regex.Match(pathName, "^\\s*(?:\"([^\"]+)\"|(\\S+))", RegexOptions.IgnoreCase);
        if (!match.Success)
            throw new InvalidOperationException("Cannot parse a controller image path from the service PathName.");
        // Variables such as %SystemRoot% are expanded only after the quotes are stripped.
        string image = Environment.ExpandEnvironmentVariables(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(image); // throws FileNotFoundException when the image is missing - fail loudly
        return new C4ServiceInfo(image, new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart));
    }, ct);

    public Task StopAsync(string serviceName, CancellationToken ct) => ChangeAsync(serviceName, start: false, ct);

    public Task StartAsync(string serviceName, CancellationToken ct) => ChangeAsync(serviceName, start: true, ct);

    /// <summary>StartService/StopService return before the SCM reports RUNNING/STOPPED, so the service state
    /// is polled until it holds, bounded to 30 s.</summary>
    private static async Task ChangeAsync(string name, bool start, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        await Task.Run(async () =>
        {
            using ManagementObject service = Find(name);
            string expected = start ? "Running" : "Stopped";
            // When the target state already holds, no request is sent.
            if ((string)service["State"] == expected) return;
            uint rc = Convert.ToUInt32(service.InvokeMethod(start ? "StartService" : "StopService", null));
            // WMI service-control Return Value: 0 success, 2 access denied, 10/6 that state already holds.
            if (rc == 2) throw new UnauthorizedAccessException("Windows denied the service control request (run dalnebex.Connect elevated).");
            if (rc != 0 && !(start && rc == 10) && !(!start && rc == 6))
                throw new InvalidOperationException($"Service {(start ? "start" : "stop")} returned WMI scm error {rc}.");
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // Get() re-reads the instance; without it State would keep the value read in Find
                // and the loop would never end.
                service.Get();
                if ((string)service["State"] == expected) return;
                // Polls every 200 ms, so about 150 times before the 30 s deadline. Either deadline
                // or caller cancellation ends it with OperationCanceledException.
                await Task.Delay(200, deadline.Token);
            }
        }, deadline.Token);
    }

    private static ManagementObject Find(string name)
    {
        // Backslashes and apostrophes are escaped so the name stays inside the quoted WQL literal.
        // The query then matches either Name or DisplayName.
        string q = name.Replace("\\", "\\\\").Replace("'", "''");
        using var search = new ManagementObjectSearcher(
            $"SELECT * FROM Win32_Service WHERE Name = '{q}' OR DisplayName = '{q}'");
        search.Options.Timeout = TimeSpan.FromSeconds(10);
        using ManagementObjectCollection found = search.Get();
        // Zero matches throw, and so do two matches, such as one service's Name equalling
        // another's DisplayName.
        if (found.Count != 1) // fail loudly, no guessing
            throw new InvalidOperationException("Windows service lookup did not match exactly one service.");
        foreach (ManagementObject svc in found) return svc;
        throw new InvalidOperationException("Unreachable: search result was empty after the count check.");
    }
}
