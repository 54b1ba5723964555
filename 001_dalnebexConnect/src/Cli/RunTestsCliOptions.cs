/*
 * Reads the run-tests arguments in one pass, splitting each at its first '=' into a name and an
 * inline value. The command and no-reset switches must be bare and appear once. The tests, filter,
 * junit and seed flags take a non-blank value, either inline or from the next argument. Every
 * other argument goes to the viewer-service parser, along with the next argument when that flag
 * takes a separate value. Afterwards the command switch, forbidden and required service flags, and
 * the seed range are checked before the record is built.
 */
using System.Globalization;

namespace dalnebex.Connect.Cli;

/// <summary>Parsed, validated run-tests flags. Pure in-memory value: no I/O, no validation of file contents.</summary>
public sealed partial record RunTestsCliOptions(
    ViewerServiceCliOptions Service,
    string TestsGlob,
    string? Filter,
    string? JunitPath,
    long? Seed,
    bool NoReset)
{
    /// <summary>
    /// Seeds are accepted only within plus or minus this bound, inclusive.
    /// </summary>
    private const long MaxSeedMagnitude = 9007199254740992;

    /// <summary>True when any argument names the run-tests command flag.</summary>
    public static bool IsInvocation(string[] args)
        => args.Any(a => a.Split('=', 2)[0] == CommandFlag);

    /// <summary>Splits run-tests flags from the viewer-service flags, which are forwarded to the service parser.</summary>
    public static RunTestsCliOptions Parse(string[] args)
    {
        var switches = new HashSet<string>(StringComparer.Ordinal);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var forwarded = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var eq = args[i].IndexOf('=');
            var name = eq < 0 ? args[i] : args[i][..eq];
            if (name == CommandFlag || name == NoResetFlag)
            {
                // A repeated switch, or one written with "=value", throws the duplicate-switch
                // error.
                if (eq < 0 && switches.Add(name)) continue;
                throw new ArgumentException(DuplicateSwitchError + name);
            }
            if (name == TestsFlag || name == FilterFlag || name == JunitFlag || name == SeedFlag)
            {
                // "--seed=5" yields "5". "--seed 5" consumes the next argument and advances i. If
                // the next argument starts with the flag prefix, or none is left, the value is
                // empty and the flag throws.
                var value = eq >= 0
                    ? args[i][(eq + 1)..]
                    : ++i < args.Length && !args[i].StartsWith(FlagPrefix, StringComparison.Ordinal) ? args[i] : string.Empty;
                // A blank value or a repeated valued flag throws the missing-value error.
                if (!string.IsNullOrWhiteSpace(value) && values.TryAdd(name, value)) continue;
                throw new ArgumentException(MissingValueError + name);
            }
            forwarded.Add(args[i]);
            // Service flags that take a separate value carry it along to the service parser.
            if (eq < 0 && ServiceValueFlags.Contains(name) && i + 1 < args.Length && !args[i + 1].StartsWith(FlagPrefix, StringComparison.Ordinal))
                forwarded.Add(args[++i]);
        }
        if (!switches.Contains(CommandFlag))
            throw new ArgumentException(MissingCommandError);
        // Service flags are matched by the name before '=', so inline values do not hide them.
        if (forwarded.Any(a => ForbiddenServiceFlags.Contains(a.Split('=', 2)[0])))
            throw new ArgumentException(ForbiddenServiceFlagError);
        if (!forwarded.Any(a => RequiredServiceFlags.Contains(a.Split('=', 2)[0])))
            throw new ArgumentException(MissingServiceFlagError);
        long? seed = null;
        if (values.TryGetValue(SeedFlag, out var seedText))
        {
            // Parsing uses the invariant culture; text beyond the range of long fails TryParse,
            // and in-range values past the bound are also rejected.
            if (!long.TryParse(seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                || parsed < -MaxSeedMagnitude || parsed > MaxSeedMagnitude)
                throw new ArgumentException(InvalidSeedError);
            seed = parsed;
        }
        // Valued flags that were not given come back as null from GetValueOrDefault.
        return new RunTestsCliOptions(ViewerServiceCliOptions.Parse(forwarded.ToArray()),
            values.GetValueOrDefault(TestsFlag), values.GetValueOrDefault(FilterFlag), values.GetValueOrDefault(JunitFlag),
            seed, switches.Contains(NoResetFlag));
    }
}
