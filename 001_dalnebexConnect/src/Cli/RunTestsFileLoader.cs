/*
 * Turns a `runtests` --tests glob into a bounded set of parsed case documents, and reads back the
 * run's result document. Load wraps LoadCore, which picks an anchor directory from the gateway
 * arguments or from a project file in the current directory. It then resolves the pattern, matches
 * files under the pattern's fixed prefix, and reads and parses each file under per-file and
 * per-run byte caps. Finally it checks the assembled cases against the MCP command-class policy
 * before returning them, and every rejection surfaces as RunTestsInputException. The report
 * records deserialize the server's result and coerce unrecognised result labels to the fail label.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using dalnebex.Connect.Api.Mcp;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace dalnebex.Connect.Cli
{
    // ============================================================================
    // Client-side file discovery, input model, and local result model for
    // `runtests`. The glob expands here; the request carries the parsed case
    // documents.
    // ============================================================================

    /// <summary>Resolves `runtests` input: relative forward-slash paths in
    /// discovery order and the parsed case documents.</summary>
    public static class RunTestsFileLoader
    {
        /// <summary>
        /// These constants bound one run: files matched, bytes per file and bytes summed over all
        /// files. The error texts in LoadCore spell out the same numbers, so changing a constant
        /// means changing those strings too.
        /// </summary>
        public const int MaxFiles = 500;
        public const int MaxFileBytes = 262144;
        public const int MaxTotalBytes = 1048576;

        /// <summary>
        /// Converts filesystem and path exceptions from LoadCore into RunTestsInputException with
        /// the same message, so callers handle one exception type for bad input. Other exception
        /// types pass through unchanged.
        /// </summary>
        public static RunTestsInput Load(RunTestsCliOptions options)
        {
            try
            {
                return LoadCore(options);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A file changing while read, or a path too pathological for
                // Windows to represent, is bad invocation — not a server failure.
                throw new RunTestsInputException(ex.Message);
            }
        }

        private static RunTestsInput LoadCore(RunTestsCliOptions options)
        {
            string? relativeTo = null;
            // Scans every gateway argument, so if the path option appears more than once, the last
            // occurrence wins. The separate form consumes the following argument through ++i and
            // is ignored when it is the final argument.
            for (int i = 0; i < options.Service.GatewayArguments.Count; i++)
            {
                var arg = options.Service.GatewayArguments[i];
                if (arg == CliArgs.Path && i + 1 < options.Service.GatewayArguments.Count)
                {
                    relativeTo = Path.GetFullPath(options.Service.GatewayArguments[++i]);
                }
                else if (arg.StartsWith(CliArgs.PathAssign, StringComparison.Ordinal))
                {
                    // The assignment form takes everything after the first 15 characters as the
                    // path.
                    relativeTo = Path.GetFullPath(arg[15..]);
                }
            }

            if (relativeTo == null
                && File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "dalnebex-headless.json")))
            {
                // A project file in the current directory anchors relative patterns.
                relativeTo = Directory.GetCurrentDirectory();
            }

            // Without --tests, the builder's default glob is used and goes through the same checks
            // below.
            var pattern = options.TestsGlob ?? RunTestsRequestBuilder.DefaultGlob;
            // `?` is rejected: `*` (one segment) / `**` (recursive) are the
            // supported wildcard spellings.
            if (pattern.Contains('?'))
            {
                throw new RunTestsInputException(
                    "--tests pattern contains `?`, which is a wildcard character " +
                    "also used by the shell's own path syntax (PowerShell/CMD " +
                    "treat `?` as any single character) — it can never match " +
                    "files named P1.test.json or PV.test.json as you'd expect. " +
                    "Use `*.test.json` or `**/*.test.json` instead.");
            }
            // An absolute --tests needs no anchor. A relative one needs a
            // project to resolve against.
            if (relativeTo == null && !Path.IsPathFullyQualified(pattern))
            {
                throw new RunTestsInputException(
                    $"--tests pattern is relative and no project was given to " +
                    $"resolve it against. Add --{CliArgs.Subject}, {CliArgs.Path} or " +
                    $"--{CliArgs.Port} so it resolves to the right project (a relative " +
                    $"pattern is relative to that project's directory, not to the CLI's " +
                    $"current directory — rvconnect testrun would otherwise run in whatever " +
                    $"project directory the server was launched from).");
            }
            // The null-forgiving operator holds because the check above has already thrown when
            // the anchor is null and the pattern is relative; backslashes are then normalised so
            // the split below sees one separator.
            var absolute = Path.IsPathFullyQualified(pattern)
                ? Path.GetFullPath(pattern)
                : Path.GetFullPath(pattern, relativeTo!);
            absolute = absolute.Replace('\\', '/');

            // Split the pattern into its fixed directory prefix and the
            // wildcarded remainder.
            int wildcard = absolute.IndexOf('*');
            int split = absolute.LastIndexOf('/', wildcard < 0 ? absolute.Length - 1 : wildcard);
            var rootPath = absolute[..(split + 1)];
            var filePattern = absolute[(split + 1)..];

            // Ordinal comparison makes pattern matching case-sensitive even where the file system
            // is not.
            var matcher = new Matcher(StringComparison.Ordinal);
            matcher.AddInclude(filePattern);
            // At most MaxFiles + 1 matches are kept, enough to detect the limit.
            var matches = Directory.Exists(rootPath)
                ? matcher.GetResultsInFullPath(rootPath)
                    .Where(p => Path.GetExtension(p).Equals(RunTestsRequestBuilder.CaseFileExtension, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .Take(MaxFiles + 1)
                    .ToArray()
                : Array.Empty<string>();

            // Matches are sorted ordinally before the cut, so discovery order and which files
            // count toward the limit don't depend on enumeration order. A root directory that
            // doesn't exist yields no matches and lands here.
            if (matches.Length == 0)
            {
                throw new RunTestsInputException(
                    "--tests matched no case files: " + pattern);
            }
            if (matches.Length > MaxFiles)
            {
                throw Limit("at most 500 case files per run.");
            }

            var relative = new List<string>(matches.Length);
            var docs = new List<JsonElement>(matches.Length);
            int total = 0;
            foreach (var file in matches)
            {
                // Paths are reported relative to the anchor when there is one, otherwise to the
                // pattern's fixed prefix, always with forward slashes.
                var rel = Path.GetRelativePath(relativeTo ?? rootPath, file).Replace('\\', '/');
                using var stream = File.OpenRead(file);
                // The buffer holds one byte more than the allowed amount so overflow is
                // detectable. With 900000 bytes already accepted, limit is 148576; a 200000-byte
                // file fills all 148577 bytes, passes the per-file check, and fails the run total
                // at 1048577.
                var limit = Math.Min(MaxFileBytes, MaxTotalBytes - total);
                var buffer = new byte[limit + 1];
                int read = 0;
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full or end of file is reached.
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }
                if (read > MaxFileBytes)
                {
                    throw Limit("262144 bytes per case file: " + rel);
                }
                if (total + read > MaxTotalBytes)
                {
                    throw Limit("1048576 case bytes per run.");
                }
                JsonElement doc;
                try
                {
                    using var parsed = JsonDocument.Parse(buffer.AsMemory(0, read));
                    if (parsed.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        throw new RunTestsInputException($"{rel}: a .test.json file must hold one JSON object.");
                    }
                    // Clone copies the root out of the document, which the using disposes at the
                    // end of this block; the uncloned element would refer to released memory.
                    doc = parsed.RootElement.Clone();
                }
                catch (JsonException ex)
                {
                    // Parse errors keep the parser's message, prefixed with the case file's
                    // relative path.
                    throw new RunTestsInputException($"{rel}: {ex.Message}");
                }
                relative.Add(rel);
                docs.Add(doc);
                // The running total grows only after a file has been read, parsed and accepted.
                total += read;
            }

            // The raw-command allowlist is evaluated here, before the request is
            // sent.
            var wire = JsonSerializer.SerializeToElement(new { cases = docs, reset = !options.NoReset });
            foreach (var action in McpCommandClassPolicy.PossibleTestRunActions(wire))
            {
                // A step is refused when its action can't be parsed, when it is an install-script
                // action of any class, or when its class is above the signal ceiling.
                if (action.Unparsable || action.Kind == RunTestsRequestBuilder.InstallScriptKind || McpCommandClassPolicy.IsAboveSignal(action.Class))
                {
                    // A negative CaseIndex falls back to the first file for the message, and
                    // StepIndex is shown one-based.
                    var file = action.CaseIndex >= 0 ? relative[action.CaseIndex] : relative[0];
                    var subject = action.Kind == RunTestsRequestBuilder.CommandKind ? $"install-script {action.CommandId}" : action.Kind;
                    throw new RunTestsInputException(
                        $"{file}: step {action.StepIndex + 1} ({subject}) can reach {action.Class}, above the MCP signal ceiling" +
                        (action.Kind == RunTestsRequestBuilder.InstallScriptKind ? " — the server refuses to even list such a script" : string.Empty));
                }
            }
            // Once every individual action has passed, the run as a whole is classified and
            // refused if it is above the ceiling.
            if (McpCommandClassPolicy.IsAboveSignal(McpCommandClassPolicy.TestRunClass(wire)))
            {
                throw new RunTestsInputException("The resulting run can reach a command above the MCP signal ceiling.");
            }

            // Relative paths and documents are index-aligned, and total is the summed byte count
            // of all accepted files.
            return new RunTestsInput(relative, docs, total);
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers write `throw Limit(...)`; the
        /// argument names the specific ceiling that was crossed.
        /// </summary>
        private static RunTestsInputException Limit(string limit)
        {
            return new RunTestsInputException(
                $"runtests exceeds the implemented local-path ingress contract ({limit}). Larger directory/run support is outside the ordinary MCP JSON contract and remains deferred behind a reviewed path/artifact-ingress profile, without overriding this ceiling.");
        }
    }

    /// <summary>Deserializable form of the `runtests` result document.</summary>
    public sealed record TestRunReportModel
    {
        public string StartedAt { get; init; } = string.Empty;
        public double SimTimeStart { get; init; }
        public long? Seed { get; init; }
        /// <summary>
        /// When the property is absent, Cases stays an empty list, so a report with no cases parses
        /// and normalizes to zero rows.
        /// </summary>
        public List<TestCaseReportModel> Cases { get; init; } = new();
        public Dictionary<string, int> Totals { get; init; } = new();
        public string? Aborted { get; init; }
        /// <summary>Console output captured during the run.</summary>
        public string? Console { get; init; }

        /// <summary>
        /// Property names match case-insensitively, and a JSON null document throws JsonException.
        /// With-expressions then build copies whose case and step results are normalized, leaving
        /// the deserialized instance untouched.
        /// </summary>
        public static TestRunReportModel Parse(string json)
        {
            var raw = JsonSerializer.Deserialize<TestRunReportModel>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new JsonException("Result document was not a report object.");

            // Unknown results map to `failed`.
            return raw with
            {
                Cases = raw.Cases.Select(c => c with
                {
                    Result = Normalize(c.Result),
                    Steps = c.Steps.Select(s => s with { Result = Normalize(s.Result) }).ToList(),
                }).ToList(),
            };
        }

        private static string Normalize(string value)
        {
            // The `is` constant patterns compare exactly, so a differently cased label or a null
            // result also becomes the fail label.
            return value is ReportPresenter.PassLabel or ReportPresenter.FailLabel
                or ReportPresenter.ErrorLabel or ReportPresenter.InconclusiveLabel
                ? value
                : ReportPresenter.FailLabel;
        }
    }

    /// <summary>One case row of a TestRunReport.</summary>
    public sealed partial record TestCaseReportModel
    {
        public string Name { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public string Kind { get; init; } = "normal";
        /// <summary>
        /// A case missing its result defaults to the fail label, matching what Normalize does to
        /// unknown values; steps use the same default.
        /// </summary>
        public string Result { get; init; } = ReportPresenter.FailLabel;
        public string? Reason { get; init; }
        public double DurationMs { get; init; }
        public double SimSeconds { get; init; }
        public List<TestStepReportModel> Steps { get; init; } = new();
        public List<string> Leftovers { get; init; } = new();
    }

    public sealed partial record TestStepReportModel
    {
        public int Index { get; init; }
        public string Kind { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Result { get; init; } = ReportPresenter.FailLabel;
        /// <summary>
        /// Expected and Actual deserialize through OptionalJsonValueConverter rather than the
        /// default nullable JsonElement handling.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(OptionalJsonValueConverter))]
        public JsonElement? Expected { get; init; }
        [System.Text.Json.Serialization.JsonConverter(typeof(OptionalJsonValueConverter))]
        public JsonElement? Actual { get; init; }
        public string? Message { get; init; }
        public double SimTime { get; init; }
    }
}
