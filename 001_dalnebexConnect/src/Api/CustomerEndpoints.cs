/*
 * Exposes HTTP routes for managing the customer key and for running a repository sync. Posting a
 * key sends inputs that begin with rv_lic_ to license activation. Any other key is stored and then
 * validated, and the result is returned through SecretRedactor. Both sync routes take the target
 * from the request or fall back to configuration, and they approve the sync preview only when the
 * supplied confirmation equals CustomerCli.Confirmation of that preview. The streaming route runs
 * the sync in a producer that writes progress into a single-reader, single-writer channel, while
 * the handler writes each record out as one line of JSON.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using dalnebex.Connect.Cli;
using dalnebex.Connect.Core;
using dalnebex.Connect.Delivery;
using dalnebex.Connect.Licensing;

namespace dalnebex.Connect.Api;

public static class CustomerEndpoints
{
    public static void MapCustomerEndpoints(this WebApplication app)
    {
        app.MapGet("/api/customer/key", (HttpContext context, CustomerKeyStore keys) =>
        {
            // no-store keeps browsers and proxies from caching the key status.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Ok(keys.Status);
        });

        app.MapPost("/api/customer/key", async (KeyInput input, CustomerKeyStore keys, CustomerKeyClient client, LicenseActivationClient activation, CancellationToken token) =>
        {
            // A null key makes the comparison false, so it falls through to the store path instead
            // of being activated.
            if (input.Key?.StartsWith("rv_lic_", StringComparison.Ordinal) == true)
            {
                var activationResult = await activation.ActivateAsync(input.Key, token);
                return Results.Ok(activationResult);
            }

            try
            {
                // A null key is passed as an empty string, and an ArgumentException from Set
                // becomes the 400 response below.
                keys.Set(input.Key ?? string.Empty);
            }
            catch (ArgumentException)
            {
                return Results.BadRequest(new { error = "Keys start with ak_. License start links with rv_lic_." });
            }

            // Status is read after Set but before the refresh call, so it reflects the stored key
            // rather than the validation outcome.
            var status = keys.Status;
            var validation = await client.RefreshAsync(token);
            return Results.Ok(SecretRedactor.Project(new { status, validation }));
        });

        app.MapPost("/api/customer/key/clear", (CustomerKeyClient client, CustomerKeyStore keys) =>
        {
            client.ClearSavedKey();
            return Results.Ok(keys.Status);
        });

        app.MapPost("/api/customer/sync", async (SyncInput input, RepoSync sync, IConfiguration configuration, CancellationToken token) =>
        {
            var target = input.Target ?? configuration["DalnebexConnect:RepoPath"];
            if (target is null)
                return Results.BadRequest(new { error = "No target repo was provided." });
            try
            {
                // The approval callback returns true only when the caller's confirmation string
                // matches the one computed for this preview, and no progress reporter is passed.
                var result = await sync.SyncAsync(target, input.Project, (preview, _) => Task.FromResult(input.Confirmation == CustomerCli.Confirmation(preview)), token, null);
                return Results.Ok(result);
            }
            catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return Results.BadRequest(new { error = "Repo sync could not be completed. Check the target repository path.", detail = SecretRedactor.Redact(error.Message) });
            }
        });

        app.MapPost("/api/customer/sync/stream", async (SyncInput input, HttpContext context, RepoSync sync, IConfiguration configuration, CancellationToken token) =>
        {
            context.Response.ContentType = "application/x-ndjson";
            context.Response.Headers.CacheControl = "no-store";
            // The channel is unbounded, so TryWrite succeeds until the writer is completed.
            var messages = System.Threading.Channels.Channel.CreateUnbounded<RepoSyncProgress>(new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = true
            });

            async Task ProduceAsync()
            {
                try
                {
                    // A missing target throws inside the producer, so it reaches the client as an
                    // error record in the stream.
                    var target = input.Target ?? configuration["DalnebexConnect:RepoPath"] ?? throw new ArgumentException("No target repo was provided.");
                    // Each progress message becomes a record with only its first field set, the
                    // final result fills the second field and an error fills the third.
                    var result = await sync.SyncAsync(target, input.Project, (preview, _) => Task.FromResult(input.Confirmation == CustomerCli.Confirmation(preview)), token, new DeliveryProgress(message => messages.Writer.TryWrite(new RepoSyncProgress(message, null, null))));
                    messages.Writer.TryWrite(new RepoSyncProgress(null, result, null));
                }
                catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception or JsonException)
                {
                    messages.Writer.TryWrite(new RepoSyncProgress(null, null, SecretRedactor.Redact(error.Message)));
                }
                finally
                {
                    // Completing the writer in finally ends the ReadAllAsync loop, even when an
                    // unlisted exception escapes.
                    messages.Writer.TryComplete();
                }
            }

            // The producer runs until its first await and then continues alongside the read loop.
            var producer = ProduceAsync();
            try
            {
                await foreach (var message in messages.Reader.ReadAllAsync(token))
                {
                    // JsonSerializerOptions.Web gives camelCase names, and flushing after each
                    // line lets the client see progress as it happens.
                    await context.Response.WriteAsync(JsonSerializer.Serialize(message, JsonSerializerOptions.Web) + "\n", token);
                    await context.Response.Body.FlushAsync(token);
                }
            }
            finally
            {
                // Awaiting the producer makes sure it has finished and rethrows any exception it
                // did not catch, even after the read is cancelled.
                await producer;
            }
        });
    }

    public sealed record KeyInput(string Key);
    public sealed record SyncInput(string? Target, string Project, string Confirmation);
}
