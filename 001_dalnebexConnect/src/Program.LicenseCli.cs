using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using dalnebex.Connect.Cli;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// <c>license …</c>: the licence verbs against the running gateway, the licence server's admin listener, or a
        /// licence directory offline. Null when <paramref name="args"/> is not a <c>license</c> command.
        /// </summary>
        internal static async Task<int?> RunLicenseCliAsync(string[] args)
        {
            if (args.Length == 0 || args[0] != "license") return null;
            using var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from ending the process. It cancels the token instead,
            // so the command can stop and return its exit code.
            ConsoleCancelEventHandler stop = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
            Console.CancelKeyPress += stop;
            try
            {
                return await RunLicenseCliAsync(args, Console.Out, Console.Error, cancellation.Token);
            }
            finally
            {
                // The handler is removed in finally, which runs before the using declaration
                // disposes the source. A later Ctrl+C therefore never cancels a disposed source.
                Console.CancelKeyPress -= stop;
            }
        }

        internal static async Task<int?> RunLicenseCliAsync(string[] args, TextWriter output, TextWriter error, CancellationToken cancellationToken = default)
        {
            if (args.Length == 0 || args[0] != "license") return null;
            // args[1..] drops "license"; a bare "license" passes an empty array.
            return await LicenseCli.RunAsync(args[1..], output, error, cancellationToken);
        }
    }
}
