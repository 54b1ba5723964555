namespace dalnebex.Connect.Cli
{
    /// <summary>Result words of a run-tests report, for cases and steps alike (unknown words read as
    /// <see cref="Failed"/>). <see cref="Error"/> and <see cref="Skipped"/> double as JUnit element names.</summary>
    public static class RunTestResults
    {
        /// <summary>
        /// The words are lowercase and matched exactly. Any report word outside these four reads as
        /// Failed, so renaming one turns existing results into failures.
        /// </summary>
        public const string Passed = "passed";
        public const string Failed = "failed";
        public const string Error = "error";
        public const string Skipped = "skipped";
    }

    /// <summary>The result words a report may show; anything else is presented as a failure.</summary>
    public static class ReportPresenter
    {
        /// <summary>
        /// These labels alias RunTestResults so that every label equals a report word exactly.
        /// </summary>
        public const string PassLabel = RunTestResults.Passed;
        public const string FailLabel = RunTestResults.Failed;
        public const string ErrorLabel = RunTestResults.Error;

        /// <summary>A case that could not decide (precondition unmet, skipped by filter); JUnit shows it as skipped.</summary>
        public const string InconclusiveLabel = RunTestResults.Skipped;
    }

    public sealed partial record TestCaseReportModel
    {
        /// <summary>
        /// Cases and steps share the same words, so a single comparison handles both levels.
        /// </summary>
        public const string RESULT_PASSED = RunTestResults.Passed;
        public const string RESULT_FAILED = RunTestResults.Failed;
        public const string RESULT_ERRORED = RunTestResults.Error;
        public const string RESULT_SKIPPED = RunTestResults.Skipped;
    }

    public sealed partial record TestStepReportModel
    {
        /// <summary>
        /// Steps have no skipped result. A step that throws reports the same word as an errored
        /// case.
        /// </summary>
        public const string RESULT_PASSED = RunTestResults.Passed;
        public const string RESULT_FAILED = RunTestResults.Failed;

        /// <summary>The step threw instead of answering.</summary>
        public const string RESULT_EXCEPTION = RunTestResults.Error;
    }

    /// <summary>Shape of the run-tests request the CLI builds from its case files.</summary>
    public static class RunTestsRequestBuilder
    {
        /// <summary>Pattern used when no <c>--tests</c> is given, relative to the project.</summary>
        public const string DefaultGlob = "**/*.test.json";

        /// <summary>Extension (as <see cref="System.IO.Path.GetExtension(string)"/> gives it) of a case file.</summary>
        public const string CaseFileExtension = ".json";

        /// <summary>Step kind that installs a script into the viewer; never allowed from a test run.</summary>
        public const string InstallScriptKind = "install-script";

        /// <summary>Step kind that runs a raw command (an installed script, by command id).</summary>
        public const string CommandKind = "command";
    }

    /// <summary>Gateway arguments that tell the run-tests loader which project a relative pattern belongs to.</summary>
    public static class CliArgs
    {
        /// <summary>Project name of the viewer service (printed as <c>--project</c>).</summary>
        public const string Subject = "project";

        /// <summary>Directory of the project, as a gateway argument.</summary>
        public const string Path = "--project-root";

        /// <summary><see cref="Path"/> with its value attached.</summary>
        public const string PathAssign = Path + "=";

        /// <summary>Port of a running gateway (printed as <c>--port</c>).</summary>
        public const string Port = "port";
    }
}
