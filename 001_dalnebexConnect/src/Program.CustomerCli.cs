using System;
using System.Threading.Tasks;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Protocols.Festo;

namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// <c>apply update …</c> and <c>admin …</c> (the customer verbs against the running gateway), and the bundled
        /// FestoRscHost's self-test (<c>--self-test</c>, the flag the self-test hands on to the host). Null when
        /// <paramref name="args"/> is none of these.
        /// </summary>
        internal static async Task<int?> RunCustomerCliAsync(string[] args)
        {
            // The list pattern matches only when the flag is the sole argument; the flag with
            // anything else falls through.
            if (args is [Names.FlagSelfTest])
                return await FestoSelfTest.RunAsync(Console.Out, Console.Error);
            // Null tells the caller to try the other verbs or start the gateway.
            if (args.Length == 0 || args[0] is not ("apply" or "admin")) return null;
            return await CustomerCli.RunMainAsync(args, Console.In, Console.Out);
        }
    }
}
