using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace dalnebex.Connect.Plc.Codesys4;

/// <summary>A job's status as reported to a poller: running, done, failed or cancelled, with its result or error.</summary>
public sealed record C4JobStatus(string Status, object? Result = null, string? Error = null);

/// <summary>Long backend verbs as poll-by-id async jobs: the action is started once as a background job,
/// the caller waits at most 120 seconds, then either gets the result or a job id it polls.</summary>
public sealed class Codesys4Jobs
{
    private sealed class Job
    {
        public Job(CancellationTokenSource cancellation, DateTimeOffset created)
        { Cancellation = cancellation; Created = created; }
        public CancellationTokenSource Cancellation { get; }
        public Task<object> Task { get; set; } = null!;
        public DateTimeOffset Created { get; }
    }

    private readonly ConcurrentDictionary<string, Job> jobs = new();
    private readonly object gate = new();
    private readonly IHostApplicationLifetime lifetime;
    private readonly TimeProvider clock;

    public Codesys4Jobs(IHostApplicationLifetime lifetime, TimeProvider? timeProvider = null)
    { this.lifetime = lifetime; clock = timeProvider ?? TimeProvider.System; }

    /// <summary>Runs the operation as a background job started once, returning its result within the bounded wait, else a poll id.</summary>
    public async Task<IResult> SubmitAsync(Func<CancellationToken, Task<object>> operation, CancellationToken requestAborted)
    {
        string id;
        Job job;
        lock (gate)
        {
            // Completed jobs older than an hour are pruned, so finished jobs nobody polls do not keep the registry at its ceiling.
            foreach (var pair in jobs.Where(p => p.Value.Task.IsCompleted && p.Value.Created < clock.GetUtcNow().AddHours(-1)).ToArray())
                if (jobs.TryRemove(pair.Key, out var removed)) removed.Cancellation.Dispose();
            if (jobs.Count >= 64)
            {
                var oldest = jobs.Where(p => p.Value.Task.IsCompleted).OrderBy(p => p.Value.Created).FirstOrDefault();
                if (oldest.Key is not null && jobs.TryRemove(oldest.Key, out var evicted))
                    evicted.Cancellation.Dispose();
            }
            if (jobs.Count >= 64) return Results.Json(new { error = "too many unfinished controller jobs (64)" }, statusCode: 429);
            id = Guid.NewGuid().ToString("N");
            var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.ApplicationStopping);
            job = new Job(cts, clock.GetUtcNow());
            job.Task = Task.Run(() => operation(cts.Token), CancellationToken.None);
            job.Task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            jobs[id] = job;
        }
        var registration = requestAborted.Register(() => { try { job.Cancellation.Cancel(); } catch (ObjectDisposedException) { } });
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
            Task finished = await Task.WhenAny(job.Task, Task.Delay(TimeSpan.FromSeconds(120), clock, linked.Token));
            if (finished != job.Task)
            {
                requestAborted.ThrowIfCancellationRequested();
                return Results.Accepted("/api/v1/plc/c4/jobs/" + id, new { id });
            }
            await linked.CancelAsync();
            try { return Results.Ok(await job.Task); }
            catch (OperationCanceledException) { return Results.Ok(new C4JobStatus("cancelled")); }
            catch (Exception ex) { return Results.Ok(new C4JobStatus("failed", Error: ex.Message)); }
        }
        finally { registration.Dispose(); }
    }

    public IResult Poll(string id) => jobs.TryGetValue(id, out var job)
        ? job.Task.IsCanceled ? Results.Ok(new C4JobStatus("cancelled"))
            : job.Task.IsFaulted ? Results.Ok(new C4JobStatus("failed", Error: job.Task.Exception?.GetBaseException().Message))
            : job.Task.IsCompletedSuccessfully ? Results.Ok(new C4JobStatus("done", job.Task.Result))
            : Results.Ok(new C4JobStatus("running"))
        : Results.NotFound(new { error = "unknown job id" });

    public IResult Cancel(string id)
    {
        if (!jobs.TryGetValue(id, out var job)) return Results.NotFound(new { error = "unknown job id" });
        try { job.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { } // already disposed by pruning; nothing to cancel
        return Results.NoContent();
    }
}
