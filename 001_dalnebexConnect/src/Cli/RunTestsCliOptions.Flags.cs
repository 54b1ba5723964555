namespace dalnebex.Connect.Cli;

/// <summary>Flag names and messages of the run-tests grammar; the service flags are the viewer-service ones.</summary>
public sealed partial record RunTestsCliOptions
{
    public const string FlagPrefix = "--";
    public const string CommandFlag = "--run-tests";
    public const string TestsFlag = "--tests";
    public const string FilterFlag = "--filter";
    public const string JunitFlag = "--junit";
    public const string SeedFlag = "--seed";
    /// <summary>
    /// A switch that takes no value. It sends reset = false with the start request.
    /// </summary>
    public const string NoResetFlag = "--no-reset";

    public const string DuplicateSwitchError = "Switch given twice or with a value: ";
    public const string MissingValueError = "Missing or repeated value for ";
    public const string MissingCommandError = "--run-tests is required.";
    public const string ForbiddenServiceFlagError = "--run-tests starts the viewer service; it cannot be combined with --viewer-service-stop.";
    public const string MissingServiceFlagError = "--run-tests needs --viewer-service-start with --project.";
    /// <summary>
    /// 9007199254740992 is 2^53. Every integer in that range survives a round trip through a JSON
    /// double, so the seed reaches the viewer unchanged.
    /// </summary>
    public const string InvalidSeedError = "--seed must be an integer between -9007199254740992 and 9007199254740992.";

    /// <summary>Viewer-service and gateway flags that take a value, which may stand in the next argument.</summary>
    private static readonly HashSet<string> ServiceValueFlags = new(StringComparer.Ordinal)
    {
        caa.fqz.Bqz(), caa.fqz.BSt(), caa.fqz.BSU(), caa.fqz.BSu(),
        caa.fqz.BGb(), caa.fqz.BKO(), caa.fqz.pr(), caa.fqz.BKN(),
    };

    /// <summary>A test run starts the service, so the stop flags (both spellings) are refused.</summary>
    private static readonly HashSet<string> ForbiddenServiceFlags = new(StringComparer.Ordinal)
    {
        caa.fqz.Bsz(), caa.fqz.BTa(),
    };

    /// <summary>One of the start flags (both spellings) must be given.</summary>
    private static readonly HashSet<string> RequiredServiceFlags = new(StringComparer.Ordinal)
    {
        caa.fqz.BsZ(), caa.fqz.BTA(),
    };
}
