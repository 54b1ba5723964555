/*
 * Checks whether a configured agent backend can really do tool calling, stores the outcome, and
 * answers later status queries from that stored result. VerifyAsync resolves the backend and
 * checks its readiness. It then asks the model to call a do_nothing tool, feeds back a tool
 * result, and expects a non-empty text reply. Results go to a JSON file under the project root,
 * keyed by backend id, and every file read and write goes through one lock. GetStatusAsync reports
 * Verified only if the saved entry matches the current configuration fingerprint, has not expired,
 * and matches the credential marker held in memory since this process last verified the backend.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed class AgentBackendVerificationService
{
    /// <summary>
    /// The same options both write and read the state file, so a change here affects how existing
    /// files deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly AgentBackendRegistry _backends;
    private readonly string _statePath;
    /// <summary>
    /// Lets only one verification run at a time; VerifyAsync waits on it with a zero timeout, so a
    /// concurrent caller gets Busy instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _verifySemaphore = new(1, 1);
    /// <summary>
    /// SaveAsync holds this lock across its whole read-modify-write, so two saves cannot overwrite
    /// each other's entries.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private readonly AgentRunRateLimiter _rateLimiter = new(maxCalls: 3);
    /// <summary>
    /// Holds, per backend id, the credential marker from the last successful verification. It lives
    /// only in memory, so after a restart every backend reads Unverified until it is verified
    /// again, even if the file says Verified.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _inMemoryKeyMarkers = new(StringComparer.Ordinal);

    public AgentBackendVerificationService(AgentBackendRegistry backends, AgentProjectContext context)
    {
        _backends = backends;
        // With no root directory the path stays empty. SaveAsync then does nothing and ReadAsync
        // returns an empty map, so every status is Unverified.
        _statePath = string.IsNullOrWhiteSpace(context.RootDir)
            ? string.Empty
            : Path.Combine(context.RootDir, ".dalnebex-data", "agent-backends.json");
    }

    public async Task<AgentBackendVerificationStatus> GetStatusAsync(
        ResolvedAgentBackend backend,
        CancellationToken ct = default)
    {
        var persisted = await ReadAsync(ct).ConfigureAwait(false);
        if (!persisted.TryGetValue(backend.Snapshot.BackendId, out var saved))
        {
            return new AgentBackendVerificationStatus(AgentBackendVerificationStatuses.Unverified);
        }

        // Changing any field covered by PublicFingerprint invalidates the earlier result, whether
        // it was Verified or Failed.
        if (!string.Equals(
            saved.ConfigFingerprint,
            PublicFingerprint(backend.Definition),
            StringComparison.Ordinal))
        {
            return new AgentBackendVerificationStatus(AgentBackendVerificationStatuses.Unverified);
        }

        // Failures are reported without the in-memory marker check, so a stored failure survives a
        // restart while a stored success does not.
        if (saved.Status == AgentBackendVerificationStatuses.Failed)
        {
            return new AgentBackendVerificationStatus(
                saved.Status,
                Error: saved.Error);
        }

        // FixedTimeEquals returns false when the byte lengths differ, so a marker of a different
        // kind never matches.
        if (saved.ExpiresAt <= DateTimeOffset.UtcNow
            || !_inMemoryKeyMarkers.TryGetValue(backend.Snapshot.BackendId, out var marker)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(marker),
                Encoding.UTF8.GetBytes(CredentialMarker(backend))))
        {
            return new AgentBackendVerificationStatus(AgentBackendVerificationStatuses.Unverified);
        }

        return new AgentBackendVerificationStatus(
            AgentBackendVerificationStatuses.Verified,
            saved.VerifiedAt,
            saved.ExpiresAt);
    }

    public async Task<AgentBackendVerifyResult> VerifyAsync(
        string backendId,
        CancellationToken ct = default)
    {
        // Both the rate-limited and the busy rejection return Unverified and leave the stored
        // state untouched.
        if (!_rateLimiter.TryAcquire())
        {
            return new AgentBackendVerifyResult(
                new AgentBackendVerificationStatus(AgentBackendVerificationStatuses.Unverified),
                RateLimited: true);
        }

        if (!await _verifySemaphore.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return new AgentBackendVerifyResult(
                new AgentBackendVerificationStatus(AgentBackendVerificationStatuses.Unverified),
                Busy: true);
        }

        try
        {
            ResolvedAgentBackend backend;
            // Admission problems, meaning no tool calling or a backend that is not ready, are
            // stored as Failed under the exception's code.
            try
            {
                backend = _backends.ResolveById(backendId);
                if (!backend.Definition.ToolCalling)
                {
                    throw new AgentAdmissionException(
                        ProtocolCodes.ToolCallingUnsupported,
                        backendId,
                        backend.Snapshot);
                }

                var readiness = await _backends.EnsureReadinessAsync(backend, ct).ConfigureAwait(false);
                if (readiness != AgentBackendReadiness.Ready)
                {
                    throw new AgentAdmissionException(
                        AgentBackendRegistry.ReadinessError(readiness),
                        backendId,
                        backend.Snapshot);
                }
            }
            catch (AgentAdmissionException ex)
            {
                var failed = await SaveFailedAsync(backendId, ex.Code, ct).ConfigureAwait(false);
                return new AgentBackendVerifyResult(failed);
            }

            try
            {
                var client = _backends.GetClient(backend);
                // The JSON schema allows exactly one required string property named value and
                // nothing else.
                var parameters = JsonSerializer.SerializeToElement(new
                {
                    type = "object",
                    properties = new { value = new { type = "string" } },
                    required = new[] { "value" },
                    additionalProperties = false,
                });
                var messages = new List<ChatCompletionMessage>
                {
                    new("system", "Call do_nothing with value exactly backend_ready. Do not answer with text."),
                    new("user", "Call do_nothing with value exactly backend_ready."),
                };
                var request = new ChatCompletionRequest(
                    backend.Snapshot.Model,
                    messages,
                    [new ToolSpec("do_nothing", "Return the requested backend readiness value.", parameters)],
                    "auto",
                    JsonResponse: false,
                    MaxTokens: 64,
                    backend.Definition.RequiredParams);
                var first = await client.CompleteAsync(request, ct).ConfigureAwait(false);
                // Throws ChatCompletionException unless the reply is exactly one do_nothing call.
                // The catch below turns that into a Failed record.
                var (toolCallId, toolCall) = ValidateDummyToolCall(first);
                // The assistant turn carries the tool call array so that the following tool
                // message can refer to it by toolCallId.
                messages.Add(new ChatCompletionMessage("assistant", first.Message.Content, toolCall));
                messages.Add(new ChatCompletionMessage("tool", "backend_ready", ToolCallId: toolCallId));
                messages.Add(new ChatCompletionMessage("user", "The tool returned backend_ready. Reply with exactly backend_ready."));
                // With tools and tool choice cleared, the model has to answer in text. Any
                // non-empty content passes; the literal backend_ready is not required.
                var second = await client.CompleteAsync(
                    request with { Tools = null, ToolChoice = null },
                    ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(second.Message.Content))
                {
                    throw new ChatCompletionException("backend_verification_failed");
                }

                var now = DateTimeOffset.UtcNow;
                // The result stays valid for 24 hours. For example, a verification at 09:00 UTC
                // reads Unverified from 09:00 UTC the next day, because GetStatusAsync tests
                // ExpiresAt <= now.
                var expires = now.AddHours(24);
                // The marker is stored before the file write, so it is already set even if
                // SaveAsync then throws.
                _inMemoryKeyMarkers[backendId] = CredentialMarker(backend);
                await SaveAsync(
                    backendId,
                    new PersistedVerification(
                        AgentBackendVerificationStatuses.Verified,
                        PublicFingerprint(backend.Definition),
                        now,
                        expires,
                        null),
                    ct).ConfigureAwait(false);
                return new AgentBackendVerifyResult(
                    new AgentBackendVerificationStatus(
                        AgentBackendVerificationStatuses.Verified,
                        now,
                        expires));
            }
            catch (Exception ex) when (ex is ChatCompletionException
                or ArgumentException
                or JsonException)
            {
                // Only these three exception types become Failed records. Cancellation or I/O
                // errors propagate and leave the stored state as it was.
                var failed = await SaveFailedAsync(
                    backendId,
                    "backend_verification_failed",
                    ct).ConfigureAwait(false);
                return new AgentBackendVerifyResult(failed);
            }
        }
        finally
        {
            _verifySemaphore.Release();
        }
    }

    /// <summary>
    /// Accepts only a tool_calls finish whose array holds one call with a string id and the
    /// function name do_nothing; the call's arguments are not checked. It returns the id together
    /// with a clone of the whole array, so the element stays usable independently of the response's
    /// document.
    /// </summary>
    private static (string ToolCallId, JsonElement ToolCall) ValidateDummyToolCall(
        ChatCompletionResponse response)
    {
        if (response.FinishReason != "tool_calls"
            || response.Message.ToolCalls is not { ValueKind: JsonValueKind.Array } toolCalls
            || toolCalls.GetArrayLength() != 1)
        {
            throw new ChatCompletionException("backend_verification_failed");
        }

        var toolCall = toolCalls[0];
        if (!toolCall.TryGetProperty("id", out var idNode)
            || idNode.ValueKind != JsonValueKind.String
            || !toolCall.TryGetProperty("function", out var functionNode)
            || !functionNode.TryGetProperty("name", out var nameNode)
            || nameNode.GetString() != "do_nothing")
        {
            throw new ChatCompletionException("backend_verification_failed");
        }

        return (idNode.GetString()!, toolCalls.Clone());
    }

    private async Task<AgentBackendVerificationStatus> SaveFailedAsync(
        string backendId,
        string error,
        CancellationToken ct)
    {
        // An id with no matching definition is saved with an empty fingerprint, which never equals
        // a 64-character hash.
        var definition = _backends.Definitions.FirstOrDefault(item => item.Id == backendId);
        var fingerprint = definition is null ? string.Empty : PublicFingerprint(definition);
        await SaveAsync(
            backendId,
            new PersistedVerification(
                AgentBackendVerificationStatuses.Failed,
                fingerprint,
                null,
                null,
                error),
            ct).ConfigureAwait(false);
        return new AgentBackendVerificationStatus(
            AgentBackendVerificationStatuses.Failed,
            Error: error);
    }

    private async Task SaveAsync(
        string backendId,
        PersistedVerification value,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_statePath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        // The record is written to a uniquely named temporary file next to the target and then
        // moved over it, so the state file is never left half-written.
        var temporary = _statePath + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var all = await ReadUnlockedAsync(ct).ConfigureAwait(false);
            all[backendId] = value;
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(all, JsonOptions),
                ct).ConfigureAwait(false);
            File.Move(temporary, _statePath, overwrite: true);
        }
        finally
        {
            // The temporary file still exists here only if the write or the move failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }

            _stateLock.Release();
        }
    }

    private async Task<Dictionary<string, PersistedVerification>> ReadAsync(
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_statePath))
        {
            return new Dictionary<string, PersistedVerification>(StringComparer.Ordinal);
        }

        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadUnlockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    private async Task<Dictionary<string, PersistedVerification>> ReadUnlockedAsync(
        CancellationToken ct)
    {
        // With no state file, or with unreadable JSON, this returns an empty map. The next
        // SaveAsync then writes a file holding only its own entry.
        if (!File.Exists(_statePath))
        {
            return new Dictionary<string, PersistedVerification>(StringComparer.Ordinal);
        }

        try
        {
            var json = await File.ReadAllTextAsync(_statePath, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<Dictionary<string, PersistedVerification>>(json, JsonOptions)
                ?? new Dictionary<string, PersistedVerification>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, PersistedVerification>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Hashes only the non-secret definition fields, such as the name of the key's environment
    /// variable rather than the key itself, as lowercase hex SHA-256. A key change is caught by
    /// CredentialMarker instead.
    /// </summary>
    private static string PublicFingerprint(AgentBackendDefinition definition)
    {
        var payload = JsonSerializer.Serialize(new
        {
            definition.Id,
            definition.Transport,
            definition.ModelProvider,
            definition.Kind,
            definition.Endpoint,
            definition.Model,
            definition.ApiKeyEnvVar,
            definition.Region,
            definition.ToolCalling,
            definition.RequiredParams,
            definition.Limits,
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))
            .ToLowerInvariant();
    }

    private static string KeyMarker(string apiKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey))).ToLowerInvariant();

    /// <summary>
    /// The None constant is used only when the kind is None and no key is present. Otherwise the
    /// key is hashed, with a null key hashed as an empty string.
    /// </summary>
    private static string CredentialMarker(ResolvedAgentBackend backend)
    {
        return backend.Definition.Kind == CredentialKinds.None && string.IsNullOrWhiteSpace(backend.ApiKey)
            ? CredentialKinds.None
            : KeyMarker(backend.ApiKey ?? string.Empty);
    }

    /// <summary>
    /// Shape of each value in the state file. Failed entries carry no timestamps, and Verified
    /// entries carry no error.
    /// </summary>
    private sealed record PersistedVerification(
        string Status,
        string ConfigFingerprint,
        DateTimeOffset? VerifiedAt,
        DateTimeOffset? ExpiresAt,
        string? Error);
}
