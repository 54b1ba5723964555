/*
 * Parses customer CLI arguments into an area/command record and accepts only three shapes: "admin
 * require-pro" with an optional key, "admin login" or "admin dev-login" with nothing after, and
 * "apply update" followed by --project/--target flag pairs. Every other input throws the same
 * ArgumentException.
 */
using dalnebex.Connect.Delivery;

namespace dalnebex.Connect.Cli;

public sealed record CustomerCliOptions(
    string Area,
    string Command,
    string? Key = null,
    string? Project = null,
    string? Target = null)
{
    /// <summary>
    /// Only area and command are shown, so key, project and target never appear in this text.
    /// </summary>
    public override string ToString() => $"{Area} {Command}";

    public static CustomerCliOptions Parse(string[] args)
    {
        if (args.Length < 2) throw new ArgumentException("Unsupported customer command.");
        if (args[0] == "admin" &&
            args[1] == "require-pro" &&
            args.Length is 2 or 3)
        {
            // With exactly two arguments, ElementAtOrDefault(2) yields null, leaving Key null.
            return new CustomerCliOptions("admin", "require-pro", args.ElementAtOrDefault(2));
        }

        if (args[0] == "admin" &&
            args[1] is "login" or "dev-login" &&
            args.Length == 2)
        {
            return new CustomerCliOptions("admin", args[1]);
        }

        if (args[0] != "apply" || args[1] != "update")
            throw new ArgumentException("Unsupported customer command.");
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks the arguments in flag/value pairs. Each flag must be --project or --target with a
        // non-blank value that does not start with "--", and a repeated flag fails TryAdd. For
        // example, ["apply","update","--project"] throws because no value follows.
        for (var index = 2; index < args.Length; index += 2)
        {
            if ((args[index] is not ("--project" or "--target")) ||
                index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]) ||
                args[index + 1].StartsWith("--", StringComparison.Ordinal) || !options.TryAdd(args[index], args[index + 1]))
                throw new ArgumentException("Unsupported customer command.");
        }

        var project = options.GetValueOrDefault("--project");
        // A supplied project name is passed to DeliveryPaths.Name before use. Its return value is
        // discarded, and the raw string is what gets stored.
        if (project is not null)
            DeliveryPaths.Name(project);
        return new CustomerCliOptions("apply", "update", null, project, options.GetValueOrDefault("--target"));
    }
}
