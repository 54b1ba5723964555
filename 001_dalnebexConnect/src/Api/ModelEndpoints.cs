/*
 * Maps three model routes: reading the active model URL, listing stored models, and uploading a
 * model. An upload takes a name and a body from the request and saves them through ModelStore. If
 * a config profile is tied to the saved model's URL and its interfaces pass the allow list, that
 * profile is activated. The WebSocketBridge is then notified, and the response echoes the
 * descriptor plus any activated profile.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Workers;
using System.Text.Json;

namespace dalnebex.Connect.Api;

public static class ModelEndpoints
{
    public static void MapModelEndpoints(this WebApplication app)
    {
        // Returns the URL of the currently selected model (null when none selected).
        app.MapGet("/model", (ModelStore store) =>
        {
            return Results.Ok(new { url = store.GetActiveModelUrl() });
        });

        // Returns the models known to the store.
        app.MapGet("/models", (ModelStore store) =>
        {
            return Results.Ok(new { models = store.ListModels() });
        });

        app.MapPost("/model", async (
            HttpRequest request,
            ModelStore store,
            WebSocketBridge bridge,
            ConfigStore configStore,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            // The name comes from the "name" query value, then the X-File-Name header, then the
            // form file's name; it may still be empty when handed to SaveModelAsync.
            string? name = (string?)request.Query["name"];
            if (string.IsNullOrEmpty(name) && request.Headers.TryGetValue("X-File-Name", out var xName))
            {
                name = xName.ToString();
            }

            // The raw request body is the default; a form body uses only its first file, and a
            // form with no file gets 400.
            Stream body = request.Body;
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync(ct);
                var file = form.Files.FirstOrDefault();
                if (file is null)
                {
                    return Results.BadRequest(new { error = "No file in form-data body" });
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = file.FileName;
                }
                body = file.OpenReadStream();
            }

            ModelDescriptor descriptor;
            try
            {
                descriptor = await store.SaveModelAsync(name, body, ct);
            }
            catch (ModelStorageUnavailableException ex)
            {
                // A busy store answers 409 "storage-busy" and returns before any profile
                // activation or bridge notification.
                return Results.Json(new { error = "storage-busy", message = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
            string? activatedProfile = null;
            var profile = configStore.FindProfileForModel(descriptor.Url);
            if (profile is not null)
            {
                // The profile's interfaces are checked by wrapping them in a throwaway
                // ConnectConfig; a rejected profile is only logged, so the upload still succeeds
                // with activatedProfile left null.
                var modelGate = configStore.EnforceInterfaceAllowList(new ConnectConfig
                {
                    Interfaces = profile.Interfaces
                });
                if (!modelGate.IsAllowed)
                {
                    loggerFactory.CreateLogger(typeof(ModelEndpoints)).LogError(
                        "Model {Model} references profile '{Profile}' with {RejectedInterfaces} unsupported interface(s); the profile must be at most {AllowedInterfaces}. Model uploaded but profile NOT activated.",
                        descriptor.Name,
                        profile.Name,
                        string.Join(", ", modelGate.RejectedTypes),
                        string.Join(", ", modelGate.AllowedTypes));
                }
                else
                {
                    // activatedProfile is reported only when ActivateProfileAsync returns true.
                    var applied = await configStore.ActivateProfileAsync(profile.Name, ct);
                    if (applied)
                    {
                        activatedProfile = profile.Name;
                    }
                }
            }

            // Clients are notified after profile handling, whether or not a profile was activated.
            await bridge.NotifyModelChangedAsync(descriptor, ct);

            // fullUrl prefixes "/files/" to the stored URL, so a url of "a.glb" gives
            // "/files/a.glb".
            return Results.Ok(new
            {
                success = true,
                url = descriptor.Url,
                fullUrl = "/files/" + descriptor.Url,
                name = descriptor.Name,
                revision = descriptor.Revision,
                activatedProfile = activatedProfile
            });
        });
    }
}
