using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using dalnebex.Connect.Prompts;
using dalnebex.Connect.Security;
using dalnebex.Connect.Workers;

namespace dalnebex.Connect.Api;

public static partial class AiPromptEndpoints
{
    /// <summary>
    /// POST <see cref="AiPromptApiContract.RunPath"/>: checks licence, loopback, origin, the
    /// setting and the tab key, reserves a run slot, stages declared attachments (multipart) and
    /// streams one CLI run as NDJSON, ending with the synthetic <c>exit</c> event.
    /// </summary>
    private static async Task RunAsync(
        HttpContext context,
        AiPromptOptions options,
        ConfigStore configStore,
        OriginPolicy originPolicy,
        IEnumerable<IAiPromptBackend> backends,
        ILogger logger,
        int connectPort,
        WebViewerBridge bridge,
        AiPromptBindingTokens bindingTokens,
        AiRunGate runGate,
        AiPromptAttachmentStore attachments,
        AiPromptRunRegistry runs,
        Func<string, AiPromptToolScope> scopeFor)
    {
        if (!await AdmitAsync(context, options, configStore, originPolicy).ConfigureAwait(false))
        {
            return;
        }

        // The request: JSON, or multipart with a "request" part followed by "file-<id>" parts.
        AiPromptMultipartRequest? multipart = null;
        MultipartReader? reader = null;
        AiPromptRequest request;
        try
        {
            if (TryGetMultipartBoundary(context.Request, out var boundary))
            {
                reader = new MultipartReader(boundary, context.Request.Body);
                multipart = await ReadRequestPartAsync<AiPromptMultipartRequest>(reader, context.RequestAborted).ConfigureAwait(false);
                request = new AiPromptRequest(multipart.Prompt, multipart.SessionId, multipart.Backend, multipart.TabKey,
                    multipart.ConversationId, multipart.MessageId);
            }
            else
            {
                request = await JsonSerializer.DeserializeAsync<AiPromptRequest>(context.Request.Body, WebJson, context.RequestAborted)
                          .ConfigureAwait(false)
                          ?? throw new InvalidDataException("empty request");
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
        {
            await WriteErrorAsync(context, 400, "invalid prompt request");
            return;
        }

        if (string.IsNullOrWhiteSpace(request.Prompt) || request.Prompt.Length > MaxPromptLength)
        {
            await WriteErrorAsync(context, 400, $"prompt must be 1..{MaxPromptLength} characters");
            return;
        }

        if (!string.IsNullOrEmpty(request.SessionId) && !IsPlainSessionId(request.SessionId))
        {
            await WriteErrorAsync(context, 400, "invalid session id");
            return;
        }

        var tabKey = request.TabKey ?? context.Request.Headers[TabKeyHeader].ToString();
        var tab = bridge.AuthenticateTab(tabKey);
        if (!tab.Presented) { await WriteErrorAsync(context, 403, "prompt tab key is required"); return; }
        if (tab.Grant is not { } grant) { await WriteErrorAsync(context, 403, "prompt tab key is not active"); return; }

        var backendId = string.IsNullOrWhiteSpace(request.Backend) ? AiPromptBackendIds.Claude : request.Backend.Trim();
        var backend = backends.FirstOrDefault(candidate => string.Equals(candidate.Id, backendId, StringComparison.OrdinalIgnoreCase));
        if (backend is null)
        {
            await WriteErrorAsync(context, 400, "unknown AI prompt backend");
            return;
        }

        var availability = await backend.ProbeAsync(options, context.RequestAborted).ConfigureAwait(false);
        if (!availability.Available || string.IsNullOrEmpty(availability.ExecutablePath))
        {
            await WriteErrorAsync(context, 503, availability.Reason ?? "AI prompt runtime is not available");
            return;
        }

        var declared = new List<DeclaredAttachment>();
        if (multipart?.Attachments is { Count: > 0 } declarations)
        {
            var rejection = Declare(options, declarations, declared);
            if (rejection is not null)
            {
                await rejection.WriteAsync(context);
                return;
            }
        }

        var conversationId = request.ConversationId;
        var messageId = request.MessageId;
        if (declared.Count > 0 || conversationId is not null || messageId is not null)
        {
            if (!AiPromptAttachmentPolicy.TryCanonicalId(conversationId, out var canonicalConversation)
                || !AiPromptAttachmentPolicy.TryCanonicalId(messageId, out var canonicalMessage))
            {
                await WriteErrorAsync(context, 400, "conversationId and messageId must be GUIDs");
                return;
            }

            conversationId = canonicalConversation;
            messageId = canonicalMessage;
        }

        var runKey = Guid.NewGuid().ToString("N");
        if (!runGate.TryAcquire(runKey, out var busy))
        {
            await WriteErrorAsync(context, 429, busy ?? "ai_run_capacity");
            return;
        }

        AiPromptConversationLease? lease = null;
        string? bindingToken = null;
        var sealedRun = false;
        try
        {
            IReadOnlyList<AiPromptReceivedAttachment> received = Array.Empty<AiPromptReceivedAttachment>();
            if (conversationId is not null)
            {
                var acquired = attachments.TryAcquire(conversationId, grant.TabId);
                if (!acquired.Ok)
                {
                    await WriteErrorAsync(context, 409, acquired.Error);
                    return;
                }

                lease = acquired.Lease!;
                if (declared.Count > 0)
                {
                    var outcome = await ReceiveAttachmentsAsync(
                        context, options, attachments, lease, messageId!, declared, reader!, logger).ConfigureAwait(false);
                    if (outcome is null)
                    {
                        return;
                    }

                    received = outcome.Value.Item1;
                }
            }

            var launch = attachments.CreateLaunch(lease, received);
            var promptText = ComposePrompt(request.Prompt, received);
            bindingToken = bindingTokens.Issue(grant.TabId);
            var scope = scopeFor(tabKey) with { BindingToken = bindingToken };
            var identity = new AiPromptRunIdentity(grant.TabId, conversationId ?? runKey, messageId ?? runKey);

            logger.LogInformation("AI prompt run via {Backend} for tab {Tab} ({Attachments} attachments)",
                backend.Id, grant.TabId, received.Count);
            string? final;
            try
            {
                final = await StreamProcessAsync(context, options, availability.ExecutablePath, backend, request,
                    promptText, launch, logger, connectPort, scope, runs, identity).ConfigureAwait(false);
            }
            catch (ProcessExitUnconfirmedException)
            {
                // The CLI did not exit: its slot stays taken so no further run piles up behind it.
                runGate.Seal(runKey);
                sealedRun = true;
                logger.LogWarning("AI prompt process did not confirm its exit; the run slot stays reserved");
                if (!context.Response.HasStarted)
                {
                    await WriteErrorAsync(context, 500, "AI prompt runtime did not terminate");
                }

                return;
            }

            if (final is not null && !context.RequestAborted.IsCancellationRequested)
            {
                await context.Response.WriteAsync(final + "\n", context.RequestAborted).ConfigureAwait(false);
            }
        }
        finally
        {
            if (bindingToken is not null) bindingTokens.End(bindingToken);
            attachments.Release(lease);
            if (!sealedRun) runGate.Release(runKey);
        }
    }

    /// <summary>
    /// POST <see cref="AiPromptApiContract.MessagePath"/>: a follow-up message into a running
    /// (stdin-steered) run of the same tab; answers whether it was queued, already known or
    /// could no longer be delivered.
    /// </summary>
    private static async Task MessageAsync(
        HttpContext context,
        AiPromptOptions options,
        ConfigStore configStore,
        OriginPolicy originPolicy,
        WebViewerBridge bridge,
        AiPromptRunRegistry runs,
        AiPromptAttachmentStore attachments,
        ILogger logger)
    {
        if (!await AdmitAsync(context, options, configStore, originPolicy).ConfigureAwait(false))
        {
            return;
        }

        AiPromptMessageRequest? message;
        MultipartReader? reader = null;
        try
        {
            if (TryGetMultipartBoundary(context.Request, out var boundary))
            {
                reader = new MultipartReader(boundary, context.Request.Body);
                message = await ReadRequestPartAsync<AiPromptMessageRequest>(reader, context.RequestAborted).ConfigureAwait(false);
            }
            else
            {
                message = await JsonSerializer.DeserializeAsync<AiPromptMessageRequest>(context.Request.Body, WebJson, context.RequestAborted)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
        {
            message = null;
        }

        if (message is null || string.IsNullOrWhiteSpace(message.RunId)
            || !AiPromptAttachmentPolicy.TryCanonicalId(message.MessageId, out var messageId))
        {
            await WriteErrorAsync(context, 400, "invalid message request");
            return;
        }

        if (string.IsNullOrWhiteSpace(message.Prompt) || message.Prompt.Length > MaxPromptLength)
        {
            await WriteErrorAsync(context, 400, $"prompt must be 1..{MaxPromptLength} characters");
            return;
        }

        var tab = bridge.AuthenticateTab(message.TabKey ?? context.Request.Headers[TabKeyHeader].ToString());
        if (!tab.Presented) { await WriteErrorAsync(context, 403, "prompt tab key is required"); return; }
        if (tab.Grant is not { } grant) { await WriteErrorAsync(context, 403, "prompt tab key is not active"); return; }

        var run = runs.Find(message.RunId);
        if (run is null)
        {
            await WriteErrorAsync(context, 404, "run not found");
            return;
        }

        if (!string.Equals(run.OwnerTabId, grant.TabId, StringComparison.Ordinal))
        {
            await WriteErrorAsync(context, 403, "run belongs to another tab");
            return;
        }

        if (message.ConversationId is not null
            && (!AiPromptAttachmentPolicy.TryCanonicalId(message.ConversationId, out var conversation)
                || !string.Equals(conversation, run.ConversationId, StringComparison.Ordinal)))
        {
            await WriteErrorAsync(context, 409, "conversation does not match the run");
            return;
        }

        // A repeated message id is answered from the run without staging anything again.
        if (run.TryGetStatus(messageId, out var knownStatus))
        {
            context.Response.Headers[AiPromptApiContract.MessageStatusHeader] = knownStatus.ToString();
            await WriteMessageStatusAsync(context, run.RunId, messageId, knownStatus);
            return;
        }

        IReadOnlyList<AiPromptReceivedAttachment> received = Array.Empty<AiPromptReceivedAttachment>();
        AiPromptConversationLease? lease = null;
        try
        {
            var declared = new List<DeclaredAttachment>();
            if (message.Attachments is { Count: > 0 } declarations)
            {
                if (reader is null)
                {
                    await WriteErrorAsync(context, 400, "attachments need a multipart request");
                    return;
                }

                var rejection = Declare(options, declarations, declared);
                if (rejection is not null)
                {
                    await rejection.WriteAsync(context);
                    return;
                }

                var acquired = attachments.TryAcquire(run.ConversationId, grant.TabId);
                if (!acquired.Ok)
                {
                    await WriteErrorAsync(context, 409, acquired.Error);
                    return;
                }

                lease = acquired.Lease!;
                var outcome = await ReceiveAttachmentsAsync(
                    context, options, attachments, lease, messageId, declared, reader, logger).ConfigureAwait(false);
                if (outcome is null)
                {
                    return;
                }

                received = outcome.Value.Item1;
            }

            var result = run.TryAccept(messageId, ComposePrompt(message.Prompt, received));
            context.Response.Headers[AiPromptApiContract.MessageStatusHeader] = result.Status.ToString();
            switch (result.Outcome)
            {
                case AiPromptAcceptOutcome.RunEnding:
                    context.Response.StatusCode = StatusCodes.Status409Conflict;
                    await WriteMessageStatusAsync(context, run.RunId, messageId, AiPromptMessageStatus.NotDelivered);
                    return;
                case AiPromptAcceptOutcome.Accepted:
                    context.Response.StatusCode = StatusCodes.Status202Accepted;
                    break;
            }

            await WriteMessageStatusAsync(context, run.RunId, messageId, result.Status);
        }
        finally
        {
            attachments.Release(lease);
        }
    }

    /// <summary>Licence, loopback, origin and the AI-prompt switches; writes the refusal itself.</summary>
    private static async Task<bool> AdmitAsync(HttpContext context, AiPromptOptions options, ConfigStore configStore, OriginPolicy originPolicy)
    {
        if (!LicenseFeatureGate.Allow(context.RequestServices.GetService<LicenseService>(), LicensedFeatures.CoPilotPrompt))
        {
            await LicenseFeatureGate.Refusal(LicensedFeatures.CoPilotPrompt).ExecuteAsync(context);
            return false;
        }

        if (!ApiKeyMiddleware.IsLoopbackPeer(context)) { await WriteErrorAsync(context, 403, "prompts are launcher-only"); return false; }
        if (!IsOriginAllowed(context, options, originPolicy)) { await WriteErrorAsync(context, 403, "prompt origin is not allowed"); return false; }
        if (!options.Enabled || configStore.Config?.AiPromptAllowed != true)
        {
            await WriteErrorAsync(context, 403, "AI prompts are switched off");
            return false;
        }

        return true;
    }

    /// <summary>The text given to the CLI: the foreground guidance, the prompt, inline text attachments and staged file references.</summary>
    private static string ComposePrompt(string prompt, IReadOnlyList<AiPromptReceivedAttachment> received)
    {
        var text = new StringBuilder();
        text.Append(AiPromptGuidance.ForegroundWork).Append("\n\n").Append(prompt.Trim());
        foreach (var attachment in received)
        {
            if (attachment.InlineText is { } inline)
            {
                text.Append("\n\n--- attachment: ").Append(attachment.Name).Append(" ---\n").Append(inline)
                    .Append("\n--- end of attachment: ").Append(attachment.Name).Append(" ---");
            }
            else if (attachment.StagedPath is { } path)
            {
                text.Append("\n\nAttached file \"").Append(attachment.Name).Append("\" (")
                    .Append(attachment.Size).Append(" bytes) is at: ").Append(path);
            }
        }

        return text.ToString();
    }

    private static bool IsPlainSessionId(string sessionId) =>
        sessionId.Length <= 128 && sessionId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
