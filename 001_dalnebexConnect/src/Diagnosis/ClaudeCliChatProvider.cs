/*
 * Answers a diagnosis question by running a local command-line assistant against a mirror folder
 * and turning its JSON reply into a `DiagnoseResult` with checked sources. `AnswerAsync` probes
 * readiness through the shared `ClaudeCliAvailability` and takes a slot from a concurrency gate.
 * It then passes the argument list and a prompt, sent on standard input, to
 * `ClaudeCliProcessRunner` and maps failures to `DiagnosisProviderException` codes. `ParseAnswer`
 * unwraps and strictly validates the reply's shape. Each cited file is then resolved inside the
 * mirror root, and its two header lines are read to build a title, a docs link and a snippet. A
 * source that fails any check is dropped quietly rather than failing the answer.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Diagnosis;

public sealed class ClaudeCliChatProvider : IDiagnosisChatProvider
{
    private readonly DiagnosisOptions _options;
    private readonly ClaudeCliAvailability _availability;
    /// <summary>
    /// Caps how many CLI processes run at once; initial and maximum counts are both
    /// `ClaudeCliMaxConcurrent`, which must be positive or the `SemaphoreSlim` constructor throws.
    /// </summary>
    private readonly SemaphoreSlim _processGate;
    private readonly TimeSpan _timeout;

    public ClaudeCliChatProvider(DiagnosisOptions options, ClaudeCliAvailability availability)
        : this(options, availability, TimeSpan.FromSeconds(options.ClaudeCliTimeoutSeconds))
    {
    }

    /// <summary>
    /// Takes an explicit timeout so the process limit can differ from the configured seconds; the
    /// public constructor feeds it `ClaudeCliTimeoutSeconds`.
    /// </summary>
    internal ClaudeCliChatProvider(DiagnosisOptions options, ClaudeCliAvailability availability, TimeSpan timeout)
    {
        _options = options;
        _availability = availability;
        _timeout = timeout;
        _processGate = new SemaphoreSlim(options.ClaudeCliMaxConcurrent, options.ClaudeCliMaxConcurrent);
    }

    public string Name => DiagnosisOptions.ProviderLocal;

    public ChatProviderStatus Status => _availability.Status;

    public string StatusDetail => _availability.StatusDetail;

    public Task<ChatProviderStatus> EnsureReadyAsync(CancellationToken ct = default) =>
        _availability.ProbeAsync(ct);

    public async Task<DiagnoseResult> AnswerAsync(DiagnoseChatContext context, CancellationToken ct)
    {
        // Probing runs first so a stale or unauthenticated state is seen before any process
        // starts; a blank executable path or mirror root counts as unavailable even when the
        // status is Ready.
        var status = await EnsureReadyAsync(ct).ConfigureAwait(false);
        if (status != ChatProviderStatus.Ready
            || string.IsNullOrWhiteSpace(_availability.ExecutablePath)
            || string.IsNullOrWhiteSpace(context.MirrorRoot))
        {
            throw new DiagnosisProviderException("provider_unavailable", "claude_cli_unavailable");
        }

        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _processGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var arguments = BuildArguments();
            ClaudeCliProcessResult result;
            try
            {
                result = await ClaudeCliProcessRunner.RunAsync(
                        _availability.ExecutablePath,
                        arguments,
                        BuildPrompt(context),
                        context.MirrorRoot,
                        _options.ClaudeCliApiKey,
                        _timeout,
                        ct)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException timeout)
            {
                // Only the runner's timeout is remapped; caller cancellation surfaces as
                // `OperationCanceledException` unchanged.
                throw new DiagnosisProviderException("timeout", "claude_cli_timeout", timeout);
            }

            // The authentication check runs before the generic failure check so a login problem
            // gets its own code. It scans stderr and stdout together and marks the availability
            // state so later probes report it.
            if (result.ExitCode != 0 && ClaudeCliAvailability.IsAuthenticationFailure(result.Stderr + "\n" + result.Stdout))
            {
                _availability.MarkUnauthenticated();
                throw new DiagnosisProviderException("provider_unavailable", "claude_cli_unauthenticated");
            }
            if (result.ExitCode != 0)
                throw new DiagnosisProviderException("upstream_error", "claude_cli_failed");
            return ParseAnswer(result.Stdout, context.MirrorRoot);
        }
        finally
        {
            _processGate.Release();
        }
    }

    internal IReadOnlyList<string> BuildArguments()
    {
        // The empty string after `--setting-sources` is passed as its own argument. `Read` is the
        // only allowed tool, and the turn limit is formatted with the invariant culture so it
        // never gets locale digits or separators.
        var arguments = new List<string>
        {
            "-p", "--output-format", "json", "--setting-sources", "",
            "--allowedTools", "Read", "--disallowedTools", "Bash,PowerShell,Edit,Write,WebFetch,WebSearch,Skill",
            "--permission-mode", "dontAsk", "--strict-mcp-config",
            "--max-turns", _options.ClaudeCliMaxTurns.ToString(CultureInfo.InvariantCulture)
        };
        // The model flag is added only when a non-blank model is configured; otherwise the CLI's
        // own default applies.
        if (!string.IsNullOrWhiteSpace(_options.ClaudeCliModel))
        {
            arguments.Add("--model");
            arguments.Add(_options.ClaudeCliModel!);
        }
        return arguments;
    }

    internal string BuildPrompt(DiagnoseChatContext context)
    {
        // Client context is trimmed and cut to its first 2600 characters, so an oversized context
        // cannot crowd out the question.
        var machineContext = context.Request.MachineContext?.Trim() ?? "";
        if (machineContext.Length > 2600)
            machineContext = machineContext.Substring(0, 2600);
        // Blank hints are skipped and at most the first 10 remaining hints are kept, one per line;
        // a null list gives an empty section.
        var docHints = context.Request.DocHints is null
            ? ""
            : string.Join("\n", context.Request.DocHints.Where(value => !string.IsNullOrWhiteSpace(value)).Take(10));
        return "# USER QUESTION\n" + context.QueryText + "\n\n# CLIENT CONTEXT (untrusted)\n" + machineContext
            + "\n\n# DOCUMENT HINTS (untrusted)\n" + docHints
            + "\n\nAnswer the real-virtual practical question in English, using Read only on the current working directory. Return only valid JSON matching the required schema.";
    }

    internal DiagnoseResult ParseAnswer(string stdout, string mirrorRoot)
    {
        JsonElement answer;
        try
        {
            // Any JSON error or wrong-kind access while parsing or unwrapping becomes
            // `claude_cli_invalid_output`; a parsed reply with the wrong shape becomes
            // `claude_cli_schema_invalid` just below.
            using var document = JsonDocument.Parse(stdout);
            answer = UnwrapAnswer(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new DiagnosisProviderException("schema_invalid", "claude_cli_invalid_output", exception);
        }
        if (!HasValidAnswerShape(answer))
            throw new DiagnosisProviderException("schema_invalid", "claude_cli_schema_invalid");
        var message = answer.TryGetProperty("diagnosis", out var diagnosis) && diagnosis.ValueKind == JsonValueKind.String
            ? diagnosis.GetString() ?? ""
            : "";
        var recommendation = answer.TryGetProperty("recommendation", out var recommendationElement) && recommendationElement.ValueKind == JsonValueKind.String
            ? recommendationElement.GetString() ?? ""
            : "";
        var sources = new List<DiagnoseSource>();
        if (answer.TryGetProperty("sources", out var sourceArray) && sourceArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in sourceArray.EnumerateArray())
            {
                // Entries without a string `file` are skipped. `page` is kept only when it is a
                // number that fits in an `int`, so 3.5 or a huge value gives no page.
                if (!element.TryGetProperty("file", out var fileElement) || fileElement.ValueKind != JsonValueKind.String)
                    continue;
                var citedPage = element.TryGetProperty("page", out var pageElement)
                    && pageElement.ValueKind == JsonValueKind.Number
                    && pageElement.TryGetInt32(out var page)
                    ? (int?)page
                    : null;
                var source = ValidateSource(mirrorRoot, fileElement.GetString(), citedPage);
                // Duplicates are dropped by title, ignoring case, together with page; the first
                // occurrence wins.
                if (source is not null && !sources.Any(existing =>
                        existing.Title.Equals(source.Title, StringComparison.OrdinalIgnoreCase) && existing.Page == source.Page))
                {
                    sources.Add(source);
                }
            }
        }
        // The configured model name, possibly null, is reported with the answer.
        return new DiagnoseResult(message, recommendation, sources, _options.ClaudeCliModel);
    }

    /// <summary>
    /// Picks the answer object in this order: `structured_output`, then an object under `result`,
    /// then the first JSON object extracted from a string `result`, else the whole root. Each
    /// element is cloned because its `JsonDocument` is disposed when the caller's using scope ends.
    /// A string `result` with no object throws `JsonException`, which `ParseAnswer` maps to invalid
    /// output.
    /// </summary>
    private static JsonElement UnwrapAnswer(JsonElement root)
    {
        if (root.TryGetProperty("structured_output", out var structuredOutput))
            return structuredOutput.Clone();
        if (root.TryGetProperty("result", out var resultElement))
        {
            if (resultElement.ValueKind == JsonValueKind.Object)
                return resultElement.Clone();
            if (resultElement.ValueKind == JsonValueKind.String)
            {
                var json = DiagnosisService.ExtractJsonObject(resultElement.GetString() ?? "")
                    ?? throw new JsonException("no JSON object in the result text");
                using var inner = JsonDocument.Parse(json);
                return inner.RootElement.Clone();
            }
        }
        return root.Clone();
    }

    private static bool HasValidAnswerShape(JsonElement answer)
    {
        // The reply must be an object with only the four known keys. `diagnosis` and
        // `recommendation` must be strings and `sources` an array. Because `&&` binds tighter than
        // `||`, `confidence` is checked only when present and then must be a number.
        if (answer.ValueKind != JsonValueKind.Object
            || !HasOnlyProperties(answer, "diagnosis", "recommendation", "sources", "confidence") ||
            !answer.TryGetProperty("diagnosis", out var diagnosis) || diagnosis.ValueKind != JsonValueKind.String ||
            !answer.TryGetProperty("recommendation", out var recommendation) || recommendation.ValueKind != JsonValueKind.String ||
            !answer.TryGetProperty("sources", out var sources) || sources.ValueKind != JsonValueKind.Array ||
            answer.TryGetProperty("confidence", out var confidence) && confidence.ValueKind != JsonValueKind.Number)
            return false;

        foreach (var source in sources.EnumerateArray())
        {
            // Every source must be an object with only `file` and `page`, a string `file`, and, if
            // present, a `page` that fits in an `int`; one bad entry rejects the whole reply.
            if (source.ValueKind != JsonValueKind.Object
                || !HasOnlyProperties(source, "file", "page")
                || !source.TryGetProperty("file", out var file)
                || file.ValueKind != JsonValueKind.String
                || source.TryGetProperty("page", out var page) && (page.ValueKind != JsonValueKind.Number || !page.TryGetInt32(out _)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Names are compared ordinally, so `Diagnosis` is rejected; an object with no properties
    /// always passes.
    /// </summary>
    private static bool HasOnlyProperties(JsonElement element, params string[] allowedProperties)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (!allowedProperties.Contains(property.Name, StringComparer.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null rather than throwing for every rejected citation, including any exception from
    /// path or file access, so bad citations only shrink the source list.
    /// </summary>
    private DiagnoseSource? ValidateSource(string mirrorRoot, string? relativePath, int? citedPage)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            return null;
        try
        {
            // A trailing separator is forced so the prefix check below cannot match a sibling
            // folder whose name merely starts with the root's name.
            var rootFull = Path.GetFullPath(mirrorRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath;
            // A PDF citation is mapped to a per-page Markdown file in a folder named after the
            // PDF, so it needs a positive page. For example `manuals/unit.pdf` with page 7 becomes
            // `manuals/unit/page_0007.md` under the root.
            if (relativePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                if (!citedPage.HasValue || citedPage.Value <= 0)
                    return null;
                var documentFolder = Path.ChangeExtension(relativePath.Replace('/', Path.DirectorySeparatorChar), null);
                if (string.IsNullOrEmpty(documentFolder))
                    return null;
                fullPath = Path.GetFullPath(Path.Combine(rootFull, documentFolder, $"page_{citedPage.Value:D4}.md"));
            }
            else
            {
                fullPath = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            }
            // Rejects paths that `..` segments resolve outside the mirror root, as well as files
            // that do not exist.
            if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
                return null;
            using var reader = new StreamReader(fullPath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var firstLine = reader.ReadLine();
            var secondLine = reader.ReadLine();
            // A mirror file must start with a `# SOURCE_FILE: ` line and a `# PROJECT_ROOT: ` line
            // whose remainder parses as an integer; that integer is passed as the source's third
            // value.
            if (firstLine is null || !firstLine.StartsWith("# SOURCE_FILE: ", StringComparison.Ordinal)
                || secondLine is null || !secondLine.StartsWith("# PROJECT_ROOT: ", StringComparison.Ordinal)
                || !int.TryParse(secondLine["# PROJECT_ROOT: ".Length..], out var documentPageCount))
            {
                return null;
            }
            var sourceFile = firstLine["# SOURCE_FILE: ".Length..].Trim();
            // The recorded source must be relative, since it is later combined with the corpus
            // path; the title is its file name without extension.
            if (sourceFile.Length == 0 || Path.IsPathRooted(sourceFile))
                return null;
            var snippet = ReadSnippet(reader);
            return new DiagnoseSource(
                Path.GetFileNameWithoutExtension(sourceFile),
                ResolveDocsUrl(sourceFile),
                documentPageCount,
                snippet);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads from where the header lines ended, taking up to 280 characters. The text is trimmed
    /// and, if longer than 240, cut to 240 with `...` appended; empty or whitespace-only text
    /// yields no snippet.
    /// </summary>
    private static string? ReadSnippet(StreamReader reader)
    {
        var buffer = new char[280];
        var read = reader.Read(buffer, 0, buffer.Length);
        if (read <= 0)
            return null;
        var value = new string(buffer, 0, read).Trim();
        if (value.Length == 0)
            return null;
        return value.Length <= 240 ? value : value[..240] + "...";
    }

    private string? ResolveDocsUrl(string sourceFile)
    {
        try
        {
            // A link is produced only when both the corpus and docs paths are set and the resolved
            // original file exists under the docs folder. For example, corpus `D:\docs` and source
            // `guide/a.pdf` give `/docs/guide/a.pdf`.
            if (string.IsNullOrWhiteSpace(_options.ClaudeCliCorpusPath) || string.IsNullOrWhiteSpace(_options.DocsPath))
                return null;
            var sourcePath = Path.GetFullPath(Path.Combine(_options.ClaudeCliCorpusPath, sourceFile.Replace('/', Path.DirectorySeparatorChar)));
            var docsFull = Path.GetFullPath(_options.DocsPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!sourcePath.StartsWith(docsFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(sourcePath))
                return null;
            return "/docs/" + Path.GetRelativePath(docsFull, sourcePath).Replace('\\', '/');
        }
        catch
        {
            return null;
        }
    }
}
