using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>
/// Profile management API endpoints: list/save/update/remove/activate named profiles
/// stored in <see cref="ConnectConfig.Profiles"/>.
/// </summary>
public static class ProfileEndpoints
{
    /// <summary>
    /// Registers the profile management routes.
    /// </summary>
    public static void MapProfileEndpoints(this WebApplication app)
    {
        // List profiles.
        app.MapGet("/api/profiles", (ConfigStore store) => Results.Ok(new
        {
            activeProfile = store.Config.ActiveProfile,
            activeProfileRef = store.Config.ActiveProfileRef,
            projectScoped = store.IsProjectScoped,
            // Profiles whose model names collide, so the UI can surface them.
            nameCollisions = store.ProfileNameCollisions.Select(c => new
            {
                name = c.Name,
                references = c.References,
            }),
            profiles = store.Config.Profiles.Select(p => new
            {
                name = p.Name,
                @ref = p.Ref,
                // The documents the host binds to this profile.
                documents = store.DocumentsBoundTo(p),
                model = p.Model,
                interfaceCount = p.Interfaces.Count,
                mirrorCount = p.Mirrors.Count,
                mappingCount = p.Mappings.Count,
            }),
        }));

        // Save the active envelope as a new named profile; a model already bound by
        // another profile is refused.
        app.MapPost("/api/profiles", async (ProfileRequest req, ConfigStore store, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name))
            {
                return Results.BadRequest(new { error = "A profile name is required." });
            }

            // A model already bound to another profile, after normalization, is refused. A blank
            // model or a project-scoped store skips this check.
            var conflictingProfile = DuplicateModelBinding(store, req.Name, req.Model);
            if (conflictingProfile is not null)
            {
                return Results.Conflict(new
                {
                    error =
                        $"The model '{req.Model}' is already bound by profile '{conflictingProfile}' — a second profile for the same live model is refused: binding evidence must stay unambiguous. Remove it first, or fix this model.",
                });
            }

            // The name is stored trimmed. The model is passed as received.
            await store.SaveProfileAsync(req.Name.Trim(), req.Model, ct);

            return Results.Ok(new { applied = true });
        });

        // Update the profile stored under <name>: optionally renames it and sets its model.
        app.MapPut("/api/profiles/{name}", async (string name, ProfileRequest req, ConfigStore store, CancellationToken ct) =>
        {
            // Profile names are matched case-insensitively throughout these routes.
            var profile = store.Config.Profiles.FirstOrDefault(
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                return Results.NotFound(new { error = $"Profile '{name}' not found." });
            }

            // The profile is excluded by its current name, so saving it with its own model is not
            // a conflict.
            var conflictingProfile = DuplicateModelBinding(store, profile.Name, req.Model);
            if (conflictingProfile is not null)
            {
                return Results.Conflict(new
                {
                    error =
                        $"The model '{req.Model}' is already bound by profile '{conflictingProfile}' — a second profile for the same live model is refused: binding evidence must stay unambiguous. Remove it first, or fix this model.",
                });
            }

            // A new name must not match another profile case-insensitively. ReferenceEquals
            // excludes the profile itself, so a case-only rename passes.
            if (!string.IsNullOrWhiteSpace(req.Name)
                && store.Config.Profiles.Any(p => !ReferenceEquals(p, profile)
                    && string.Equals(p.Name, req.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return Results.Conflict(new { error = $"A profile named '{req.Name.Trim()}' already exists." });
            }

            // The rename, the active mark and the model change all happen in one update call.
            await store.UpdateAsync(c =>
            {
                // Ordinal comparison, so "Foo" to "foo" counts as a rename.
                if (!string.IsNullOrWhiteSpace(req.Name)
                    && !string.Equals(req.Name, profile.Name, StringComparison.Ordinal))
                {
                    // A rename moves the active mark along in the same write.
                    if (string.Equals(c.ActiveProfile, profile.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        c.ActiveProfile = req.Name.Trim();
                    }

                    profile.Name = req.Name.Trim();
                }

                profile.Model = string.IsNullOrWhiteSpace(req.Model) ? null : req.Model.Trim();
            }, ct);

            return Results.Ok(new { applied = true });
        });

        // Remove a profile, through the config store guard.
        app.MapDelete("/api/profiles/{name}", async (string name, ConfigStore store, CancellationToken ct) =>
            await ConfigStoreGuard.GuardAsync(async () =>
            {
                await store.DeleteProfileAsync(name, ct);
                return Results.Ok(new { applied = true });
            }));

        // Activate a profile. Its interfaces are checked against the interface allow-list
        // and the signal limit first. Returns the new active profile name.
        app.MapPost("/api/profiles/{name}/activate", async (string name, ConfigStore store, CancellationToken ct) =>
        {
            var profileConfig = store.Config.Profiles.FirstOrDefault(
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            // An unknown name skips both checks. ActivateProfileAsync then reports false and the
            // route answers 404.
            if (profileConfig is not null)
            {
                // The checks run on a throwaway config that holds only the profile's interfaces,
                // so the current config is not touched.
                var allowList = store.EnforceInterfaceAllowList(new ConnectConfig { Interfaces = profileConfig.Interfaces });
                if (!allowList.IsAllowed)
                {
                    return ConfigEndpoints.InterfaceTypeNotAllowedError(allowList);
                }

                var signalLimit = store.EnforceSignalLimit(new ConnectConfig { Interfaces = profileConfig.Interfaces });
                if (!signalLimit.IsAllowed)
                {
                    return Results.BadRequest(new
                    {
                        error = "SignalLimitExceeded",
                        errorCode = "SignalLimitExceeded",
                        limit = signalLimit.Limit,
                        requested = signalLimit.RequestedSignals,
                        rejected = signalLimit.RejectedNames,
                    });
                }
            }

            var restored = await store.ActivateProfileAsync(name, ct);

            return restored
                ? Results.Ok(new { applied = true, activeProfile = store.Config.ActiveProfile })
                : Results.NotFound(new { error = $"Profile '{name}' not found." });
        });
    }

    // Returns the name of another profile already bound to the same (normalized) model,
    // or null when there is none.
    private static string? DuplicateModelBinding(ConfigStore store, string profileName, string? model)
    {
        // Project-scoped there is no model competition to police.
        if (store.IsProjectScoped)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        // Both sides go through NormalizeModelName, so the match uses the normalized key and not
        // the raw string.
        var key = ConfigStore.NormalizeModelName(model);
        // The first other profile with a non-blank model on the same key wins. The caller's own
        // profile is skipped by case-insensitive name.
        return store.Config.Profiles.FirstOrDefault(p =>
                !string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(p.Model)
                && ConfigStore.NormalizeModelName(p.Model!) == key)?.Name;
    }

    /// <summary>
    /// Profile save/update body (camelCase, like all Connect JSON).
    /// On update: <c>name</c> is the optional new name (blank = keep), and an absent/blank
    /// <c>model</c> CLEARS the profile's model.
    /// </summary>
    public sealed record ProfileRequest(string? Name, string? Model);
}
