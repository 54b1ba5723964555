/*
 * Turns the license command's raw arguments into one immutable options record, or throws
 * ArgumentException with the usage text or a narrower message. Parse makes a single pass that
 * sorts each word into positionals, valueless flags or named values, each name allowed once, then
 * checks the combination against the command in the first positional. The "client" command takes
 * its own branch with stricter rules and fills only the client fields, while every other command
 * leaves those last three fields null.
 */
namespace dalnebex.Connect.Cli;

public sealed record LicenseCliOptions(string Command, string? Value, bool Json, bool Quiet, bool Offline, string? Output, string? Target, string? Port, string? LicenseDirectory, string? Key, string? Name = null, string? AdminPort = null, bool Force = false, bool Follow = false, string? Since = null, string? ClientAction = null, string? PairCode = null, string? CertificateSha256 = null)
{
    public const string Usage = "Use: license status | activate <code> [--offline] | import <file> | offline-request [-o file] | deactivate [--key <code>] | register <email> | seats | leases | release <leaseId> | pair [--name <name>] | unpair <id> | logs | client set <url> --pair-code <code> --cert-sha256 <fp> | client clear; options: --json --quiet --target gateway|license-server --license-dir <dir> --port <port> --admin-port <port> --force (floating import/activate only). Start the license service with: license-server run.";

    public static LicenseCliOptions Parse(string[] args)
    {
        var positional = new List<string>();
        var flags = new HashSet<string>(StringComparer.Ordinal);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // Any word starting with '-' is treated as an option, so a value such as "-5" cannot
            // be passed positionally and ends in the usage error.
            if (!arg.StartsWith('-')) { positional.Add(arg); continue; }
            var equals = arg.IndexOf('=');
            var name = equals < 0 ? arg : arg[..equals];
            if (name is "--json" or "--quiet" or "--offline" or "--force" or "--follow")
            {
                // Flags take no value, so "--json=true" is rejected just like a repeated "--json".
                if (equals >= 0 || !flags.Add(name)) throw new ArgumentException("Every CLI option may be specified only once.");
                continue;
            }
            if (name is not ("-o" or "--target" or "--port" or "--admin-port" or "--license-dir" or "--key" or "--name" or "--since" or "--pair-code" or "--cert-sha256")) throw new ArgumentException(Usage);
            // Examples: "--port 8080" consumes the next word, "--port=8080" yields "8080", and
            // "--port=a=b" yields "a=b" because only the first '=' splits. A bare "--port" at the
            // end or before another option yields "", which the next line rejects.
            var option = equals < 0 && index + 1 < args.Length && !args[index + 1].StartsWith('-') ? args[++index] : equals < 0 ? "" : arg[(equals + 1)..];
            if (string.IsNullOrWhiteSpace(option) || !values.TryAdd(name, option)) throw new ArgumentException("A CLI option requires one non-empty value and may be specified only once.");
        }
        // With no positionals the command is "", which no rule accepts, so empty input ends in the
        // usage error.
        var command = positional.FirstOrDefault() ?? "";
        if (command == "client")
        {
            var action = positional.ElementAtOrDefault(1);
            // "set" needs exactly three positionals (the URL is the third) plus both --pair-code
            // and --cert-sha256. "clear" needs two and forbids both of them. Only --json and
            // --quiet may be flags, and only four named values are allowed.
            if (action is not ("set" or "clear") || positional.Count != (action == "set" ? 3 : 2) || flags.Any(f => f is not "--json" and not "--quiet") || values.Keys.Any(k => k is not "--port" and not "--license-dir" and not "--pair-code" and not "--cert-sha256") || (action == "set" && (!values.ContainsKey("--pair-code") || !values.ContainsKey("--cert-sha256"))) || (action == "clear" && (values.ContainsKey("--pair-code") || values.ContainsKey("--cert-sha256")))) throw new ArgumentException("client set/clear accepts the forwarded Publication 009 arguments with --json and --quiet only");
            return new LicenseCliOptions("client", positional.ElementAtOrDefault(2), flags.Contains("--json"), flags.Contains("--quiet"), false, null, null, values.GetValueOrDefault("--port"), values.GetValueOrDefault("--license-dir"), null, null, null, false, false, null, action, values.GetValueOrDefault("--pair-code"), values.GetValueOrDefault("--cert-sha256"));
        }
        var acceptsValue = command is "activate" or "import" or "register" or "release" or "unpair";
        var knownCommand = command is "status" or "activate" or "import" or "offline-request" or "deactivate" or "register" or "seats" or "leases" or "release" or "pair" or "unpair" or "logs";
        // -o is accepted for offline-request, or for activate only when --offline is also given.
        var invalid = !knownCommand || positional.Count != (acceptsValue ? 2 : 1) || (flags.Contains("--offline") && command != "activate") || (values.ContainsKey("-o") && command != "offline-request" && !(command == "activate" && flags.Contains("--offline"))) || (values.ContainsKey("--key") && command != "deactivate");
        // This check is skipped once the input is already invalid, because it can only set the
        // result to invalid again.
        if (!invalid && flags.Contains("--force")) invalid = command is not ("import" or "activate");
        if (invalid || (flags.Contains("--force") && flags.Contains("--offline")) || ((flags.Contains("--follow") || values.ContainsKey("--since")) && command != "logs") || (values.ContainsKey("--name") && command != "pair")) throw new ArgumentException(Usage);
        if (values.ContainsKey("--pair-code") || values.ContainsKey("--cert-sha256")) throw new ArgumentException("--pair-code and --cert-sha256 are only valid with client set.");
        // The parsed period is not kept, so this call only applies whatever checks Parse performs
        // on the --since text.
        if (values.TryGetValue("--since", out var since)) dalnebex.Connect.LicenseServer.LicenseLogPeriod.Parse(since);
        // --target and --admin-port are not tied to any command here, so they pass through
        // unchecked.
        return new LicenseCliOptions(command, acceptsValue ? positional[1] : null, flags.Contains("--json"), flags.Contains("--quiet"), flags.Contains("--offline"), values.GetValueOrDefault("-o"), values.GetValueOrDefault("--target"), values.GetValueOrDefault("--port"), values.GetValueOrDefault("--license-dir"), values.GetValueOrDefault("--key"), values.GetValueOrDefault("--name"), values.GetValueOrDefault("--admin-port"), flags.Contains("--force"), flags.Contains("--follow"), values.GetValueOrDefault("--since"), null, null, null);
    }
}
