/*
 * Maps three loopback-only prompt endpoints (run, follow-up message, attachment delete) and
 * supplies the helpers they use. A run gate, a run registry and the attachment store are created
 * once at mapping and shared by every request, so the message endpoint can find a run that the run
 * endpoint registered. A run launches the backend CLI, relays its stdout live as NDJSON, keeps a
 * bounded stderr tail, and ends with a synthetic exit line, killing and draining the process when
 * the client leaves or the timeout fires. Multipart requests carry a JSON "request" part first,
 * then "file-{id}" parts that are checked against prior declarations and either inlined as text or
 * staged, then committed or rolled back.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Prompts;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

/// <summary>AI-prompt relay: streams one non-interactive CLI run and
/// returns a synthetic exit event. Launcher-only endpoint set (D0.29b, D0.33).</summary>
public static partial class AiPromptEndpoints
{
    // Bounds on the run (W-35): a hard cap on how long one run may stream, and
    // a cap on the stderr tail buffered for the exit event so a chatty process
    // cannot grow memory in proportion to its runtime (stdout is relayed live
    // and never buffered). A timed-out run ends with a non-zero synthetic exit
    // event rather than an unbounded NDJSON stream.
    private const int MaxPromptLength = 20_000;
    /// <summary>
    /// Five seconds, used both as the budget for a killed process to exit and drain stderr and as
    /// the wait for a run's writer to finish.
    /// </summary>
    private static readonly TimeSpan ProcessExitGracePeriod = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound, in characters, of the stderr tail carried by the exit event.
    /// </summary>
    private const int MaxStderrChars = 4096;

    /// <summary>
    /// Header holding the tab key that WebViewerBridge.AuthenticateTab checks on every prompt
    /// entry.
    /// </summary>
    internal const string TabKeyHeader = "X-RV-Tab-Key";
    /// <summary>
    /// Allowance added to the attachment total for multipart framing and the JSON part; with a 10
    /// MiB attachment total, the request limit is 11 MiB.
    /// </summary>
    private const long MultipartOverheadBytes = 1024 * 1024;
    /// <summary>
    /// The JSON "request" part may be at most 262,144 bytes.
    /// </summary>
    private const int MaxRequestPartBytes = 256 * 1024;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for the JSON
    /// request part.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Objects created here live for the whole application and are captured by every handler, so
    /// each run and message request shares the same gate, registry, store and logger.
    /// </summary>
    public static void MapAiPromptEndpoints(this WebApplication app, int connectPort)
    {
        var runGate = new AiRunGate();
        // One registry shared by both POST endpoints: a run added by the run handler is what a
        // later message request looks up.
        var runs = new AiPromptRunRegistry(null);
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("AiPrompt");
        var attachments = app.Services.GetRequiredService<AiPromptAttachmentStore>();
        // The store is told to begin shutdown as soon as the host starts stopping.
        app.Lifetime.ApplicationStopping.Register(attachments.BeginShutdown);
        var configuredForLimit = app.Services.GetRequiredService<IOptions<AiPromptOptions>>().Value;
        // Read once at mapping and baked into the RequestSizeLimit metadata of both POST
        // endpoints; a later change to the options does not move this limit.
        var requestLimit = configuredForLimit.MaxTotalAttachmentBytes + MultipartOverheadBytes;
        // The tool-scope delegate is passed rather than a scope, so scope resolution happens per
        // run with the tab key that run presents.
        app.MapPost(
            AiPromptApiContract.RunPath,
            (HttpContext context, IOptions<AiPromptOptions> configured, ConfigStore configStore, OriginPolicy originPolicy, IEnumerable<IAiPromptBackend> backends, WebViewerBridge bridge, Protocols.SolidCraft.SolidCraftSyncService solidCraft, AiPromptBindingTokens bindingTokens) =>
                RunAsync(
                    context,
                    configured.Value,
                    configStore,
                    originPolicy,
                    backends,
                    logger,
                    connectPort,
                    bridge,
                    bindingTokens,
                    runGate,
                    attachments,
                    runs,
                    tabKey => ResolveToolScope(
                        bridge,
                        solidCraft.LiveLinkEndpointFor,
                        () => SolidCraftCliLocator.Find(configStore.Config.SolidCraftExePath),
                        logger,
                        tabKey)))
            .WithMetadata(new RequestSizeLimitAttribute(requestLimit));
        // Follow-up messages may carry attachments, so they get the same request size limit as a
        // run.
        app.MapPost(
            AiPromptApiContract.MessagePath,
            (HttpContext context, IOptions<AiPromptOptions> configured, ConfigStore configStore, OriginPolicy originPolicy, WebViewerBridge bridge) =>
                MessageAsync(context, configured.Value, configStore, originPolicy, bridge, runs, attachments, logger))
            .WithMetadata(new RequestSizeLimitAttribute(requestLimit));
        // Deletion takes the conversation id from the route and reads no body, so no size limit is
        // attached.
        app.MapDelete(
            AiPromptApiContract.AttachmentsPath,
            (HttpContext context, string conversationId, IOptions<AiPromptOptions> configured, OriginPolicy originPolicy, WebViewerBridge bridge) =>
                DeleteAttachmentsAsync(context, conversationId, configured.Value, originPolicy, bridge, attachments));
    }

    /// <summary>
    /// Checks run in a fixed order, each answering with its own error and stopping: license,
    /// loopback peer, origin, tab key presence, active grant, then conversation id shape. Only then
    /// is the store asked to delete, scoped to the grant's tab.
    /// </summary>
    private static async Task DeleteAttachmentsAsync(
        HttpContext context,
        string conversationId,
        AiPromptOptions options,
        OriginPolicy originPolicy,
        WebViewerBridge bridge,
        AiPromptAttachmentStore store)
    {
        // W-39 consistency: attachment cleanup is part of the prompt feature,
        // so a trial/invalid license is refused exactly like the other entries.
        if (!LicenseFeatureGate.Allow(context.RequestServices.GetService<LicenseService>(), LicensedFeatures.CoPilotPrompt))
        {
            await LicenseFeatureGate.Refusal(LicensedFeatures.CoPilotPrompt).ExecuteAsync(context);
            return;
        }
        if (!ApiKeyMiddleware.IsLoopbackPeer(context)) { await WriteErrorAsync(context, 403, "prompts are launcher-only"); return; }
        if (!IsOriginAllowed(context, options, originPolicy)) { await WriteErrorAsync(context, 403, "prompt origin is not allowed"); return; }
        // A missing header yields an empty string, which AuthenticateTab reports through
        // Presented.
        var tab = bridge.AuthenticateTab(context.Request.Headers[TabKeyHeader].ToString());
        if (!tab.Presented) { await WriteErrorAsync(context, 403, "prompt tab key is required"); return; }
        if (tab.Grant is not { } grant) { await WriteErrorAsync(context, 403, "prompt tab key is not active"); return; }
        // The canonical form, not the raw route value, is what the store is keyed on.
        if (!AiPromptAttachmentPolicy.TryCanonicalId(conversationId, out var id))
        {
            await WriteErrorAsync(context, 400, "invalid conversation");
            return;
        }
        // Pending and NotOwned return early; every other outcome falls through to "complete".
        switch (store.RequestDelete(id, grant.TabId))
        {
            // Deletion has started but not finished, so the client is told it was accepted rather
            // than complete.
            case AiPromptDeleteOutcome.Pending:
                await context.Response.WriteAsJsonAsync(
                    new { status = "accepted" });
                return;
            case AiPromptDeleteOutcome.NotOwned:
                await WriteErrorAsync(context, 403, "conversation belongs to another tab");
                return;
        }
        // Completed / NotFound: already absent, so deletion has converged.
        await context.Response.WriteAsJsonAsync(
            new { status = "complete" });
    }

    /// <summary>Resolves the auxiliary tool scope for one run from launcher-only
    /// state. SolidCraft is granted only while the tab's grant allows it and its
    /// LiveLink endpoint is live; with any gate closed no SolidCraft tool is
    /// exposed at all.</summary>
    internal static AiPromptToolScope ResolveToolScope(
        WebViewerBridge bridge,
        Func<long, Protocols.SolidCraft.SolidCraftLiveEndpoint> liveLinkFor,
        Func<string> solidCraftCli,
        ILogger logger,
        string tabKey)
    {
        // The tab is authenticated again from the key; an inactive key gives a null grant, which
        // fails the pattern below.
        var grant = bridge.AuthenticateTab(tabKey).Grant;
        var solidCraftGranted = grant is
        {
            SolidCraftAllowed: true,
        };
        // The LiveLink lookup runs only for a granted tab and is keyed by that grant's
        // Incarnation.
        var liveLink = solidCraftGranted ? liveLinkFor(grant!.Incarnation) : null;
        // The CLI locator is passed as a delegate, so AiPromptToolScope.Resolve decides whether
        // the configured path is needed at all.
        var scope = AiPromptToolScope.Resolve(solidCraftGranted, liveLink, solidCraftCli);
        // Nothing is logged when the grant does not allow SolidCraft; a log line appears only when
        // a granted tab gets or is denied the tools.
        if (solidCraftGranted)
        {
            if (scope.SolidCraft is { } live)
            {
                logger.LogInformation(
                    "AI prompt SolidCraft tools: granted, read-only on 127.0.0.1:{Port}",
                    live.Port);
            }
            else
            {
                // If a live endpoint existed but Resolve still withheld SolidCraft, the remaining
                // cause in this method's inputs is the CLI, which is what the reason names.
                logger.LogInformation(
                    "AI prompt SolidCraft tools: withheld ({Reason})",
                    liveLink is null ? "no live password-gated endpoint" : "CLI not configured");
            }
        }
        return scope;
    }

    /// <summary>Defence in depth against cross-site requests to the loopback
    /// listener: a request without an Origin is accepted only when it carries no
    /// browser fetch metadata either.</summary>
    private static bool IsOriginAllowed(HttpContext context, AiPromptOptions options, OriginPolicy policy)
    {
        // Browsers send Sec-Fetch-Site on their fetches, so a request with neither header is
        // treated as a non-browser client and allowed.
        if (context.Request.Headers.Origin.Count == 0)
        {
            return !context.Request.Headers.ContainsKey("Sec-Fetch-Site");
        }
        var origin = context.Request.Headers.Origin.ToString();
        // An Origin that Program.NormalizeOrigin cannot normalise is refused outright.
        var normalized = Program.NormalizeOrigin(origin);
        if (normalized is null)
        {
            return false;
        }
        var reason = policy.Classify(origin, context.Request.Host, context.Request.Scheme, true, true, true);
        var self = context.Request.Host.HasValue
            ? Program.NormalizeOrigin(context.Request.Scheme + "://" + context.Request.Host.Value)
            : null;
        // Paired origins and same-origin requests pass without being listed in configuration.
        if (reason == OriginReason.Paired
            || (self is not null && string.Equals(normalized, self, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Any other origin needs both conditions: it must appear in AllowedOrigins after
        // normalisation, and the policy must have classed it Loopback or Configured.
        var configured = (options.AllowedOrigins ?? Array.Empty<string>())
            .Select(Program.NormalizeOrigin)
            .Any(allowed => string.Equals(allowed, normalized, StringComparison.OrdinalIgnoreCase));
        return configured && (reason == OriginReason.Loopback || reason == OriginReason.Configured);
    }

    /// <summary>
    /// Tab, conversation and first message that a steering run is registered under.
    /// </summary>
    private sealed record AiPromptRunIdentity(string OwnerTabId, string ConversationId, string FirstMessageId);

    /// <summary>
    /// Returns the final NDJSON text (undelivered follow-ups, then the exit line) for the caller to
    /// write, or null when an error response was already written or the client disconnected. Throws
    /// ProcessExitUnconfirmedException when a killed process cannot be confirmed as exited.
    /// </summary>
    private static async Task<string?> StreamProcessAsync(
        HttpContext context,
        AiPromptOptions options,
        string executable,
        IAiPromptBackend backend,
        AiPromptRequest request,
        string promptText,
        AiPromptAttachmentLaunch launch,
        ILogger logger,
        int connectPort,
        AiPromptToolScope scope,
        AiPromptRunRegistry runs,
        AiPromptRunIdentity identity)
    {
        var workspace = AiPromptWorkspace.ResolveWorkDirectory(options, null, null);
        // Addresses can be null when the server exposes no address feature; AiPromptMcpUrl.Resolve
        // receives that together with the connect port.
        var addresses = context.RequestServices.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        var mcpUrl = AiPromptMcpUrl.Resolve(addresses, connectPort);
        // The using disposes the Process object on every exit path, including the throw from the
        // finally block below.
        using var process = new Process { StartInfo = backend.CreateStartInfo(executable, options, workspace, request.SessionId, mcpUrl, scope, launch) };
        try
        {
            // Both a false return and a thrown exception from Start become the same 503, with no
            // NDJSON stream begun.
            if (!process.Start())
            {
                await WriteErrorAsync(context, 503, "AI prompt runtime could not start");
                return null;
            }
        }
        catch
        {
            await WriteErrorAsync(context, 503, "AI prompt runtime could not start");
            return null;
        }
        // Stderr is drained concurrently from the start, so a process writing heavily to stderr
        // does not block while stdout is being relayed.
        var stderrTask = ReadStderrTailAsync(process.StandardError);
        // The run budget measures execution only; it starts once the process runs.
        using var timeout = new CancellationTokenSource(options.Timeout);
        // Either the client aborting or the run budget elapsing cancels every await below.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, timeout.Token);
        // -1 stays as the exit code when no real one is obtained.
        var exitCode = -1;
        var stderr = string.Empty;
        var cancelled = false;
        ProcessCleanupResult? cleanup = null;
        AiPromptRun? run = null;
        try
        {
            // A steering run is registered before any output is relayed, so a message request can
            // reach it as soon as its runId is seen.
            if (backend.SteersOverStdin)
            {
                // Steering backends keep stdin open so follow-up messages can be
                // written to the live process.
                run = new AiPromptRun(
                    identity.OwnerTabId,
                    identity.ConversationId,
                    identity.FirstMessageId,
                    promptText,
                    new ProcessRunInput(process));
                runs.Add(run);
            }
            else
            {
                // Non-steering backends get the whole prompt on stdin, and closing it signals end
                // of input to the process.
                await process.StandardInput.WriteAsync(promptText.AsMemory(), stop.Token).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            // Status and headers are set only after the process started and input was handled;
            // once the body is written they can no longer change, which is why later failures end
            // in the exit line rather than an HTTP status.
            context.Response.StatusCode = 200;
            context.Response.ContentType = AiPromptApiContract.NdjsonMediaType;
            context.Response.Headers.CacheControl = AiPromptApiContract.NoStore;
            context.Response.Headers[AiPromptApiContract.MessageStatusHeader] =
                AiPromptMessageStatus.Delivered.ToString();
            // The first line tells the client the runId it needs to address follow-up messages.
            if (run is not null)
            {
                await AiPromptNdjsonPump.WriteJsonLineAsync(
                    context.Response.Body,
                    new { type = AiPromptApiContract.StatusEvent, runId = run.RunId },
                    stop.Token).ConfigureAwait(false);
            }
            // Stdout is copied until end of stream, with the run passed to the pump, and only then
            // does the handler wait for the process to exit.
            await AiPromptNdjsonPump.CopyAsync(process.StandardOutput.BaseStream, context.Response.Body, run, stop.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(stop.Token).ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Timeout and client abort both land here; the run budget expiring does not throw out
            // of the method.
            cancelled = true;
        }
        finally
        {
            // Still running means cancellation or an exception interrupted the run, so the run is
            // aborted and the process tree killed before anything else.
            if (!HasExited(process))
            {
                run?.Abort();
                cleanup = await StopAndDrainAsync(process, stderrTask, logger).ConfigureAwait(false);
                // An unconfirmed kill removes the run from the registry and throws, so the code
                // after this block never runs for it.
                if (!cleanup.Exited)
                {
                    if (run is not null) runs.Complete(run);
                    throw new ProcessExitUnconfirmedException();
                }
            }
            // A steering run is marked exited and removed from the registry before waiting on its
            // writer, so no new follow-up is routed to a dead process.
            if (run is not null)
            {
                run.OnProcessExited();
                runs.Complete(run);
                await AwaitWriterAsync(run, logger).ConfigureAwait(false);
            }
        }

        if (cancelled)
        {
            // Reuses the result when the finally block already killed the process; otherwise
            // drains now, taking its exit code, or -1 when it had none.
            cleanup ??= await StopAndDrainAsync(process, stderrTask, logger).ConfigureAwait(false);
            exitCode = cleanup.ExitCode ?? -1;
            stderr = cleanup.Stderr;
        }
        else
        {
            // Normal completion reads the real exit code and the full stderr tail, which finishes
            // once stderr closes.
            exitCode = process.ExitCode;
            stderr = await stderrTask.ConfigureAwait(false);
        }
        // Checked after cleanup, so a disconnect returns null even when the process had exited
        // normally.
        if (context.RequestAborted.IsCancellationRequested)
        {
            // The client disconnected; there is no response left to receive.
            return null;
        }
        // Follow-ups that never reached the process ride the final response.
        var notDelivered = new StringBuilder();
        // Each follow-up that the run reports as not delivered becomes its own line ahead of the
        // exit line.
        foreach (var text in run?.NotDeliveredFollowUps() ?? Array.Empty<string>())
        {
            notDelivered.Append(JsonSerializer.Serialize(new { type = AiPromptApiContract.FollowUpEvent, text })).Append('\n');
        }
        // The exit line comes last with no trailing newline, for example
        // {"type":"exit","code":1,"stderr":"..."}.
        notDelivered.Append(JsonSerializer.Serialize(new { type = "exit", code = exitCode, stderr }));
        return notDelivered.ToString();
    }

    /// <summary>
    /// Waits at most the grace period for the run's writer; a timeout is logged and swallowed, so
    /// the caller carries on and returns its result.
    /// </summary>
    private static async Task AwaitWriterAsync(AiPromptRun run, ILogger logger)
    {
        try
        {
            await run.WriterCompletion.WaitAsync(ProcessExitGracePeriod).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Never hold the global AI slot behind a stuck writer.
            logger.LogWarning("AI prompt run {RunId} did not publish its busy release within the drain grace period", run.RunId);
        }
    }

    /// <summary>
    /// Delivered and NotDelivered map to their own events; any other status is reported as queued.
    /// </summary>
    private static Task WriteMessageStatusAsync(
        HttpContext context,
        string runId,
        string messageId,
        AiPromptMessageStatus status) => context.Response.WriteAsJsonAsync(new
    {
        accepted = status switch
        {
            AiPromptMessageStatus.Delivered => AiPromptApiContract.DeliveredEvent,
            AiPromptMessageStatus.NotDelivered => AiPromptApiContract.NotDeliveredEvent,
            _ => AiPromptApiContract.QueuedEvent,
        },
        runId,
        messageId,
    });

    /// <summary>
    /// Reads stderr in 1024-character chunks until end of stream, trimming after each chunk: with
    /// 4,000 characters held and 1,024 read, the total is 5,024 and the first 928 are dropped,
    /// leaving the newest 4,096.
    /// </summary>
    private static async Task<string> ReadStderrTailAsync(StreamReader reader)
    {
        var tail = new StringBuilder(MaxStderrChars);
        var buffer = new char[1024];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
        {
            tail.Append(buffer, 0, read);
            if (tail.Length > MaxStderrChars)
            {
                // Keep only the most recent characters: the exit event carries a
                // bounded tail, never the process's whole stderr output.
                tail.Remove(0, tail.Length - MaxStderrChars);
            }
        }
        return tail.ToString();
    }

    /// <summary>
    /// Exited false means the process could not be confirmed gone; ExitCode is null in that case.
    /// </summary>
    private sealed record ProcessCleanupResult(bool Exited, int? ExitCode, string Stderr);

    /// <summary>
    /// Lets StreamProcessAsync end the request by throwing rather than by returning a result.
    /// </summary>
    private sealed class ProcessExitUnconfirmedException : Exception
    {
        public ProcessExitUnconfirmedException()
        {
        }
    }

    /// <summary>
    /// Kills the whole process tree, then waits for exit and for the stderr reader under one shared
    /// five-second token, so both together must finish within the grace period.
    /// </summary>
    private static async Task<ProcessCleanupResult> StopAndDrainAsync(
        Process process,
        Task<string> stderrTask,
        ILogger logger)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            using var drain = new CancellationTokenSource(ProcessExitGracePeriod);
            await process.WaitForExitAsync(drain.Token).ConfigureAwait(false);
            var stderr = await stderrTask.WaitAsync(drain.Token).ConfigureAwait(false);
            return new ProcessCleanupResult(true, process.ExitCode, stderr);
        }
        catch (OperationCanceledException)
        {
            // Reached when either wait runs past the grace period; the result carries a fixed
            // message instead of stderr.
            logger.LogWarning("AI prompt process did not drain within {Seconds:0.#}s", ProcessExitGracePeriod.TotalSeconds);
            return new ProcessCleanupResult(false, null, "AI prompt process did not terminate during cleanup.");
        }
        catch (InvalidOperationException)
        {
            // The process exited between the response race and cleanup.
            return new ProcessCleanupResult(true, process.ExitCode, string.Empty);
        }
    }

    /// <summary>
    /// An InvalidOperationException from HasExited counts as exited, so cleanup is not attempted on
    /// a process the object cannot observe.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Error bodies have the shape {"error": "..."} with the given status.
    /// </summary>
    private static Task WriteErrorAsync(HttpContext context, int status, string error)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error });
    }

    /// <summary>
    /// Accepts only multipart/form-data with a boundary that, once unquoted, is non-blank and at
    /// most 200 characters.
    /// </summary>
    private static bool TryGetMultipartBoundary(HttpRequest request, out string boundary)
    {
        boundary = string.Empty;
        if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaType)
            || !string.Equals(mediaType.MediaType.Value, "multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var value = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200) return false;
        boundary = value;
        return true;
    }

    /// <summary>
    /// Returns the unquoted Content-Disposition name, or null when the section has no such header.
    /// </summary>
    private static string? SectionName(MultipartSection section)
    {
        var disposition = section.GetContentDispositionHeader();
        return disposition is null ? null : HeaderUtilities.RemoveQuotes(disposition.Name).Value;
    }

    /// <summary>
    /// The first section must be named "request" and hold at most 256 KiB of JSON, deserialised
    /// with web defaults; other shapes throw InvalidDataException.
    /// </summary>
    private static async Task<T> ReadRequestPartAsync<T>(MultipartReader reader, CancellationToken ct)
    {
        var section = await reader.ReadNextSectionAsync(ct).ConfigureAwait(false);
        if (section is null || SectionName(section) != "request")
        {
            throw new InvalidDataException("expected request part");
        }
        var bytes = await ReadBoundedAsync(section.Body, MaxRequestPartBytes, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("request part too large");
        return JsonSerializer.Deserialize<T>(bytes, WebJson)!;
    }

    /// <summary>
    /// Returns null as soon as the next chunk would take the total past the limit, leaving the rest
    /// unread; a total equal to the limit is allowed. With a limit of 100, reads of 64 and 64 give
    /// 128, so null is returned.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedAsync(Stream stream, long limit, CancellationToken ct)
    {
        using var output = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (output.Length + read > limit) return null;
            output.Write(chunk, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Validates the declarations in order and returns the first rejection, or null after filling
    /// the declared list with checked entries. Checks run as: count, id shape and uniqueness with
    /// non-negative size, name sanitising, type by name, per-file size, then running total.
    /// </summary>
    private static AttachmentRejection? Declare(
        AiPromptOptions options,
        IReadOnlyList<AiPromptAttachmentDeclaration> attachments,
        List<DeclaredAttachment> declared)
    {
        if (attachments.Count > options.MaxAttachments)
        {
            return new AttachmentRejection(400, AiPromptDiagnosticCodes.TooManyAttachments, null);
        }
        long total = 0;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var declaration in attachments)
        {
            // Ids are compared after canonicalisation, so two spellings of the same id count as a
            // duplicate.
            if (declaration is null || !AiPromptAttachmentPolicy.TryCanonicalId(declaration.Id, out var id)
                || !ids.Add(id) || declaration.Size < 0)
            {
                return new AttachmentRejection(400, AiPromptDiagnosticCodes.InvalidAttachmentDeclaration, declaration?.Name);
            }
            if (!AiPromptAttachmentPolicy.TrySanitiseName(declaration.Name, out var safeName))
            {
                return new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentNameRejected, declaration.Name);
            }
            if (!AiPromptAttachmentPolicy.TryClassify(
                    declaration.Name, null, out var kind, out var extension))
            {
                return new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentFileTypeRejected, declaration.Name);
            }
            // Size limits answer 413, while shape and type problems answer 400.
            if (declaration.Size > options.MaxAttachmentBytes)
            {
                return new AttachmentRejection(413, AiPromptDiagnosticCodes.AttachmentPartLimitExceeded, declaration.Name);
            }
            // The running total rejects the attachment that crosses it: with a limit of 10 and
            // sizes 6 then 5, the total becomes 11 and the second one is named.
            total += declaration.Size;
            if (total > options.MaxTotalAttachmentBytes)
            {
                return new AttachmentRejection(413, AiPromptDiagnosticCodes.AttachmentTotalLimitExceeded, declaration.Name);
            }
            declared.Add(new DeclaredAttachment(
                id, declaration.Name, safeName, kind, extension, declaration.Size));
        }
        return null;
    }

    private sealed record AiPromptMultipartRequest(
        string Prompt,
        string SessionId,
        string? Backend,
        string? TabKey,
        string? ConversationId,
        string? MessageId,
        List<AiPromptAttachmentDeclaration> Attachments);

    private sealed record AiPromptAttachmentDeclaration(string Id, string Name, long Size);

    private sealed record AiPromptMessageRequest(string RunId, string MessageId, string Prompt, string? TabKey, string? ConversationId, List<AiPromptAttachmentDeclaration>? Attachments);
    private sealed record AiPromptRequest(string Prompt, string SessionId, string? Backend, string? TabKey = null, string? ConversationId = null, string? MessageId = null);

    /// <summary>
    /// Keeps the declared name for the client and the prompt, and the sanitised name for staging on
    /// disk.
    /// </summary>
    private sealed record DeclaredAttachment(
        string Id,
        string Name,
        string SafeName,
        AiPromptAttachmentKind Kind,
        string? Extension,
        long Size);

    /// <summary>A per-item rejection in the structured schema (D15.6): the
    /// stable reason plus the declared name.</summary>
    private sealed record AttachmentRejection(int Status, string Reason, string? Name)
    {
        /// <summary>
        /// Writes the status with a body holding the rejected marker, the reason code and the
        /// declared name, which may be null.
        /// </summary>
        internal Task WriteAsync(HttpContext context)
        {
            context.Response.StatusCode = Status;
            return context.Response.WriteAsJsonAsync(
                new { rejected = AiPromptApiContract.RejectedArray, reason = Reason, name = Name });
        }
    }

    /// <summary>
    /// Reads the "file-{id}" sections after the JSON part and returns the received list with its
    /// upload, or null once a rejection has been written or the request was cancelled. With commit
    /// false the caller receives an uncommitted upload and takes ownership of it.
    /// </summary>
    private static async Task<(List<AiPromptReceivedAttachment>, AiPromptAttachmentUpload)?>
        ReceiveAttachmentsAsync(
            HttpContext context,
            AiPromptOptions options,
            AiPromptAttachmentStore store,
            AiPromptConversationLease lease,
            string messageId,
            IReadOnlyList<DeclaredAttachment> declared,
            MultipartReader reader,
            ILogger logger,
            bool commit = true)
    {
        var handedOver = false;
        var ct = context.RequestAborted;
        // Each section removes its id, so an undeclared id or a repeated section fails the lookup
        // below.
        var pending = declared.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var received = new List<AiPromptReceivedAttachment>(declared.Count);
        // The upload is scoped to the conversation lease and the message id, and records the files
        // it creates.
        var upload = store.BeginUpload(lease, messageId);
        long inlineTotal = 0;
        AttachmentRejection? rejection = null;
        try
        {
            for (MultipartSection? section = await reader.ReadNextSectionAsync(ct).ConfigureAwait(false);
                 section is not null;
                 section = await reader.ReadNextSectionAsync(ct).ConfigureAwait(false))
            {
                var name = SectionName(section);
                // The section name must be "file-" followed by a canonical id; name[5..] strips
                // the five-character prefix.
                if (name is null || !name.StartsWith("file-", StringComparison.Ordinal)
                    || !AiPromptAttachmentPolicy.TryCanonicalId(name[5..], out var id)
                    || !pending.Remove(id, out var item))
                {
                    rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.UnknownAttachment, null);
                    break;
                }
                // The type is checked again with the content type the part actually sent, not only
                // the declared name.
                if (!AiPromptAttachmentPolicy.TryClassify(
                        item.Name, section.ContentType, out var kind, out _))
                {
                    rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentFileTypeRejected, item.Name);
                    break;
                }
                // W-37: a small Text file is accumulated bounded rather than
                // staged to disk, because the prompt absorbs it as inline text.
                // Anything over the per-file or cumulative inline budget falls
                // through to the File path below.
                if (item.Kind == AiPromptAttachmentKind.Text
                    && item.Size <= options.MaxInlineTextBytes
                    && inlineTotal + item.Size <= options.MaxInlineTextTotalBytes)
                {
                    // Reading is capped at the declared size, so a longer body gives null and a
                    // shorter one a different length; both are size mismatches.
                    var bytes = await ReadBoundedAsync(section.Body, item.Size, ct).ConfigureAwait(false);
                    if (bytes is null || bytes.Length != item.Size)
                    {
                        rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentSizeMismatch, item.Name);
                        break;
                    }
                    // Decoded text rides inline with no staged path and counts against the inline
                    // budget.
                    if (TryDecodeUtf8(bytes, out var text))
                    {
                        inlineTotal += bytes.Length;
                        received.Add(new AiPromptReceivedAttachment(item.Name, item.Kind, item.Extension, bytes.Length, null, text));
                        continue;
                    }
                    // Malformed UTF-8 (W-27) downgrades to a staged file
                    // reference rather than riding inline as lossy text.
                    using var backing = new MemoryStream(bytes, writable: false);
                    // The bytes already read are staged from memory, because the section body has
                    // been consumed.
                    var (stagedPath, _) = await upload.WriteAsync(item.Id, item.SafeName, backing, item.Size, ct)
                        .ConfigureAwait(false);
                    received.Add(new AiPromptReceivedAttachment(
                        item.Name,
                        AiPromptAttachmentKind.File,
                        item.Extension,
                        bytes.Length,
                        stagedPath,
                        null));
                    continue;
                }
                // The staging write reports how many bytes it wrote, and that must equal the
                // declared size.
                var (stagingPath, stagingLength) = await upload.WriteAsync(item.Id, item.SafeName, section.Body, item.Size, ct)
                    .ConfigureAwait(false);
                if (stagingLength != item.Size)
                {
                    rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentSizeMismatch, item.Name);
                    break;
                }
                received.Add(new AiPromptReceivedAttachment(item.Name, item.Kind, item.Extension, stagingLength, stagingPath, null));
            }
            // A declared attachment with no matching section is rejected, naming one of the
            // remaining entries.
            if (rejection is null && pending.Count > 0)
            {
                rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.MissingDeclaredAttachment, pending.Values.First().Name);
            }
            // Setting handedOver before returning stops the finally block from rolling back files
            // that now belong to the caller.
            if (rejection is null)
            {
                if (commit)
                {
                    upload.Commit();
                }
                handedOver = true;
                return (received, upload);
            }
        }
        catch (AiPromptAttachmentTooLargeException)
        {
            // Store exceptions are turned into rejections here and written after the try
            // statement.
            rejection = new AttachmentRejection(400, AiPromptDiagnosticCodes.AttachmentSizeMismatch, null);
        }
        catch (AiPromptAttachmentExistsException)
        {
            // An attachment that already exists answers 409 rather than 400.
            rejection = new AttachmentRejection(409, AiPromptDiagnosticCodes.AttachmentAlreadyExists, null);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidDataException)
        {
            upload.Rollback();
            // With the request cancelled or the response already started, nothing more is written
            // and null is returned.
            if (ct.IsCancellationRequested || context.Response.HasStarted)
            {
                logger.LogInformation("AI prompt upload cancelled or unavailable; removed {Count} outstanding attachments", upload.Created.Count);
                return null;
            }
            // A malformed part or truncated stream is answered explicitly; a
            // request-size overrun keeps its 413 status (D15.6).
            var tooLarge = ex is Microsoft.AspNetCore.Http.BadHttpRequestException { StatusCode: 413 };
            await (tooLarge
                ? new AttachmentRejection(413, AiPromptDiagnosticCodes.AttachmentTotalLimitExceeded, null)
                : new AttachmentRejection(400, AiPromptDiagnosticCodes.MalformedUpload, null)).WriteAsync(context);
            return null;
        }
        finally
        {
            // Without a handover, the upload removes only the files it created.
            if (!handedOver) upload.Rollback();
        }
        // Reached only with a rejection set, by a break in the loop or a store exception; it is
        // written unless the request was cancelled.
        if (!ct.IsCancellationRequested)
        {
            // Keep rejection diagnostics structurally separate (D15.6).
            await rejection!.WriteAsync(context);
        }

        return null;
    }

    /// <summary>
    /// Strict UTF-8 decoding (throwOnInvalidBytes true) with any leading byte order mark removed:
    /// bytes EF BB BF 41 decode to "A". Malformed input returns false with an empty string.
    /// </summary>
    private static bool TryDecodeUtf8(byte[] bytes, out string text)
    {
        try
        {
            // Strict decoding throws on malformed input; a leading byte order
            // mark is dropped from the decoded text.
            text = new UTF8Encoding(false, true).GetString(bytes);
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text[1..];
            }
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = string.Empty;
            return false;
        }
    }
}
