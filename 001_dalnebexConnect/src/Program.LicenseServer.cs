using System;
using System.Globalization;
using System.Threading.Tasks;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Core;
using dalnebex.Connect.LicenseServer;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect
{
    public partial class Program
    {
        internal const string LicenseServerUsage =
            "Use: license-server run [--admin-port <port>] [--port <port>] [--license-dir <dir>] [--diagnostics]";

        internal const string LicenseServerNeedsWindows =
            "The license server needs Windows: its hardware fingerprint comes from WMI.";

        /// <summary>
        /// <c>license-server run [--admin-port n] [--port n] [--license-dir d] [--diagnostics]</c>: runs the licence
        /// server (LAN listener, default 5110; loopback admin listener, default 5111) on the licence directory until
        /// stopped. Null when the arguments are not this verb.
        /// </summary>
        internal static async Task<int?> RunLicenseServerCliAsync(string[] args)
        {
            if (args.Length == 0 || args[0] != "license-server")
                return null;
            // "license-server" alone, or with any sub-verb other than run, prints usage.
            if (args.Length < 2 || args[1] != "run")
            {
                Console.Error.WriteLine(LicenseServerUsage);
                return (int)CliExitCode.Usage;
            }
            var rest = args[2..];
            RuntimeTarget target;
            try
            {
                var directory = LicenseServerOption(rest, "--license-dir") ?? PlatformPaths.ResolveLicenseDirectory();
                // NumberStyles.None rejects signs, spaces and separators, so "+80" and " 80" are
                // errors. The accepted range is 1 to 65535, and the default is 5110.
                var port = LicenseServerOption(rest, "--port") is { } raw
                    ? int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 65535
                        ? parsed
                        : throw new ArgumentException("--port must be a TCP port between 1 and 65535")
                    : 5110;
                target = new RuntimeTarget(RuntimeTargetResolver.NormalizeLicenseDirectory(directory), port);
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine(LicenseServerUsage);
                return (int)CliExitCode.Usage;
            }
            // Floating tokens are bound to the server machine through WMI; elsewhere the program does not start
            // (hosts in tests pass their fingerprint through LicenseServerHostOptions).
            if (!OperatingSystem.IsWindows())
            {
                Console.Error.WriteLine(LicenseServerNeedsWindows);
                return (int)CliExitCode.FingerprintUnavailable;
            }
            // The host receives all remaining options, including those already read here.
            return await LicenseServerHost.RunAsync(target, rest);
        }

        /// <summary>
        /// Both "--port=80" and "--port 80" are accepted, and the first occurrence wins. A trailing
        /// name with no value throws, and the next argument is taken as the value even when it is
        /// another option.
        /// </summary>
        private static string? LicenseServerOption(string[] args, string name)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                    return args[i][(name.Length + 1)..];
                if (args[i] == name)
                    return i + 1 < args.Length ? args[i + 1] : throw new ArgumentException(name + " requires a value");
            }
            return null;
        }
    }
}
