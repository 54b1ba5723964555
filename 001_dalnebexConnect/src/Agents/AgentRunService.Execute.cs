using System.Text.Json;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Diagnosis;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Agents;

public sealed partial class AgentRunService
{
    private const string RunDeadlineExceeded = "run_deadline_exceeded";
    private const string BackendNotAdmitted = "backend_not_admitted";
    private const string AgentUnavailable = "agent_not_found_or_disabled";
    private const string NoToolsAvailable = "no_tools_available";
    private const string BudgetTooSmall = "budget_too_small";
    private const string ServiceStopping = "service_stopping";

    /// <summary>
    /// Runs one queued agent run: the read-only tool loop with the admitted backend, bounded by
    /// the run deadline and the agent's token budget, every tool call audited as it happens;
    /// then the record gets trace, result, tokens and its terminal status.
    /// </summary>
    private async Task ExecuteRunAsync(string runId, CancellationToken stoppingToken)
    {
        // A missing record leaves nothing to finish, but the admitted backend is still removed so
        // the dictionary does not keep an entry for a run that will never execute.
        var run = await _store.GetRunAsync(runId, stoppingToken).ConfigureAwait(false);
        if (run is null)
        {
            _admittedBackends.TryRemove(runId, out _);
            return;
        }

        // Service stop and the run deadline both cancel this one linked source. The deadline has
        // its own source, so the catch block can tell a timeout from a service stop by checking
        // which source fired.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var deadline = new CancellationTokenSource(_options.RunDeadline);
        using var deadlineRegistration = deadline.Token.Register(static state => ((CancellationTokenSource)state!).Cancel(), cancellation);
        try
        {
            if (AgentRunStatus.IsTerminal(run.Status))
            {
                // Cancelled while it waited in the queue.
                return;
            }

            // TryRemove hands the backend to exactly one execution. It is missing when start never
            // admitted the run or when CancelAsync already removed it.
            if (!_admittedBackends.TryRemove(runId, out var backend))
            {
                // The finishing paths pass CancellationToken.None so the terminal record is still
                // written while the service is stopping.
                await FinishFailureAsync(run, BackendNotAdmitted, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // The entitlement is checked again here because it can be revoked while the run waits
            // in the queue. That case is recorded as Cancelled, not failed.
            if (!LicenseFeatureGate.A(_license, caa.fqz.aMH()))
            {
                await FinishFailureAsync(run, caa.fqz.aUL(), CancellationToken.None, AgentRunStatus.Cancelled).ConfigureAwait(false);
                return;
            }

            var definition = await _store.GetAsync(run.Agent, stoppingToken).ConfigureAwait(false);
            if (definition is null || !definition.Enabled)
            {
                await FinishFailureAsync(run, AgentUnavailable, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // From this point CancelAsync and license revocation can reach the execution. Before
            // it, they can only mark the record and drop the backend.
            _runCancellation[runId] = cancellation;
            run = run with { Status = AgentRunStatus.Running, StartedAt = DateTimeOffset.UtcNow };
            await _store.UpdateRunAsync(run, stoppingToken).ConfigureAwait(false);
            await AuditLifecycleAsync(AgentRunAuditEvents.Started, runId, run.Agent, backend.Snapshot.BackendId, backend.Snapshot,
                AgentRunStatus.Running, null, stoppingToken).ConfigureAwait(false);

            var session = await _tools.CreateSessionAsync(cancellation.Token).ConfigureAwait(false);
            // The session offers read-only tools only; the definition narrows them where it names them.
            var named = session.Tools.Where(tool => definition.Tools.Contains(tool.Name, StringComparer.Ordinal)).ToList();
            // When the definition names none of the session's tools, all session tools are used. A
            // non-matching list widens the set rather than failing.
            var tools = named.Count > 0 ? named : session.Tools.ToList();
            if (tools.Count == 0)
            {
                await FinishFailureAsync(run, NoToolsAvailable, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // A missing or non-positive budget means unbounded (null). A budget of 1 is rejected
            // because the finalization reserve needs at least one token and the loop needs at
            // least one more.
            int? budget = definition.MaxBudget?.Tokens is > 0 and var tokens ? tokens : null;
            if (budget is < 2)
            {
                await FinishFailureAsync(run, BudgetTooSmall, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Example: with a budget of 1000 and a reserve option of 4000, the reserve is 999;
            // with an option of 0 it is 1. Without a budget the reserve is 0.
            var reserve = budget is { } total ? Math.Clamp(_options.FinalizationReserveTokens, 1, total - 1) : 0;
            var request = new AgentToolLoopRequest(
                Model: backend.Definition.Model,
                SystemPrompt: BuildSystemPrompt(definition),
                UserPrompt: definition.Instructions,
                Tools: tools,
                MaxTurns: Math.Clamp(definition.MaxTurns, 1, 16),
                ToolResultMaxChars: _options.ToolResultMaxChars,
                FirstToolChoice: "auto",
                FinalizePrompt: BuildFinalizePrompt(definition),
                JsonResponse: definition.OutputFormat == caa.fqz.BTv() || definition.OutputFormat == caa.fqz.bIe(),
                MaxBudgetTokens: budget,
                FinalizationReserveTokens: reserve,
                MaxTokensPerCall: Math.Min(_options.MaxTokensPerCall, backend.Definition.Limits.MaxTokensPerCall),
                ExtraParams: backend.Definition.RequiredParams);

            var invoker = new AuditingToolInvoker(session, _audit, runId, run.Agent, backend.Snapshot);
            var loop = new AgentToolLoop(_backends.GetClient(backend), _logger);
            var result = await loop.RunAsync(request, invoker, cancellation.Token).ConfigureAwait(false);

            // Re-read without the run token. A CancelAsync during the loop may already have
            // written a terminal status, and that status is kept.
            var current = await _store.GetRunAsync(runId, CancellationToken.None).ConfigureAwait(false);
            if (current is not null && AgentRunStatus.IsTerminal(current.Status))
            {
                // Cancelled while the final answer was on its way.
                return;
            }

            var status = result.LimitReached ? AgentRunStatus.LimitReached : AgentRunStatus.Done;
            // The final record starts from the stored copy so fields written by others in the
            // meantime survive.
            var finished = (current ?? run) with
            {
                Status = status,
                FinishedAt = DateTimeOffset.UtcNow,
                Trace = result.Turns.Select(static turn => new AgentRunTrace(turn.Turn, turn.Tool, turn.Arguments, turn.ResultChars)).ToList(),
                Result = new AgentRunResult(result.Content, null, result.ToolTrace.Distinct(StringComparer.Ordinal).ToList()),
                TotalTokens = result.TotalTokens,
                UsageEstimated = result.UsageEstimated,
                Error = result.LimitReached ? caa.fqz.bHD() : null,
            };
            await _store.UpdateRunAsync(finished, CancellationToken.None).ConfigureAwait(false);
            await AuditLifecycleAsync(result.LimitReached ? AgentRunAuditEvents.LimitReached : AgentRunAuditEvents.Completed,
                runId, run.Agent, backend.Snapshot.BackendId, backend.Snapshot, status, finished.Error,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Precedence: service stop first, then deadline, then license revocation. Anything
            // else is a user cancel. Stop and deadline also trip the linked source, which is why
            // the cause is read from the sources and not from the exception.
            var (status, error) = stoppingToken.IsCancellationRequested
                ? (AgentRunStatus.Interrupted, ServiceStopping)
                : deadline.IsCancellationRequested
                    ? (AgentRunStatus.LimitReached, RunDeadlineExceeded)
                    : !LicenseFeatureGate.A(_license, caa.fqz.aMH())
                        ? (AgentRunStatus.Cancelled, caa.fqz.aUL())
                        : (AgentRunStatus.Cancelled, AgentRunStatus.Cancelled);
            await FinishFailureAsync(run, error, CancellationToken.None, status).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Agent run {RunId} failed", runId);
            // Only the first 500 characters of the message are stored on the record.
            var message = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            await FinishFailureAsync(run, message, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _runCancellation.TryRemove(runId, out _);
            _admittedBackends.TryRemove(runId, out _);
            // The agent slot is released only if it still points at this run, so a newer run of
            // the same agent is not released by mistake.
            if (_activeAgents.TryGetValue(run.Agent, out var active) && active == runId)
            {
                _activeAgents.TryRemove(run.Agent, out _);
            }

            deadline.Dispose();
        }
    }

    /// <summary>Forwards tool calls to the session and writes one audit entry per call.</summary>
    private sealed class AuditingToolInvoker : IAgentToolInvoker
    {
        /// <summary>
        /// The audit entry is appended only after the inner call returns, so a tool call that
        /// throws leaves no entry. Only a hash of the result is stored.
        /// </summary>
        private readonly IAgentToolInvoker _inner;
        private readonly AgentAuditLog _audit;
        private readonly string _runId;
        private readonly string _agent;
        private readonly AgentBackendSnapshot _backend;
        private int _turn;

        public AuditingToolInvoker(IAgentToolInvoker inner, AgentAuditLog audit, string runId, string agent, AgentBackendSnapshot backend)
        {
            _inner = inner;
            _audit = audit;
            _runId = runId;
            _agent = agent;
            _backend = backend;
        }

        public async Task<string> InvokeAsync(string name, JsonElement arguments, CancellationToken ct)
        {
            var result = await _inner.InvokeAsync(name, arguments, ct).ConfigureAwait(false);
            // Turns count completed calls starting at 1. They number audit entries, not loop
            // turns.
            var turn = Interlocked.Increment(ref _turn);
            await _audit.AppendAsync(new AgentAuditEntry(
                DateTimeOffset.UtcNow,
                _runId,
                _agent,
                turn,
                name,
                arguments.Clone(),
                AgentAuditLog.HashResult(result),
                name == "rag_search" ? "rag_search#" + turn : null,
                _backend), ct).ConfigureAwait(false);
            return result;
        }
    }
}
