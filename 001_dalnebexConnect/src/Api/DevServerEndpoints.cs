/*
 * Serves the dev-server panel: GET /api/web returns a status snapshot, and POST /api/web runs one
 * start, stop or restart command and then answers with the same status body. The POST checks the
 * action, requires a registered DevServerSupervisor, and refuses stop or restart when the server
 * is externally owned. It then calls the supervisor, turning dependency mismatches and
 * invalid-operation errors into 409 bodies with a reason code. The Describe helpers flatten
 * records into anonymous objects with lowercased enum names.
 */
namespace dalnebex.Connect.Api;

using Microsoft.AspNetCore.Http;
using dalnebex.Connect.Core;

/// <summary>One dev-server command. Fingerprint is echoed from the previous refusal
/// and binds the acknowledgement to one dependency condition without a token store.</summary>
public sealed record DevServerCommand(string Action, string? Fingerprint = null);

/// <summary>App start/stop/restart for the selected dev server, plus its status.</summary>
public static class WebEndpoints
{
	public static void MapWebEndpoints(this WebApplication app)
	{
		app.MapGet("/api/web", (WebRuntimeInfo info, IServiceProvider services) =>
			Results.Ok(BuildStatus(
				info,
				services.GetService<DevServerSupervisor>(),
				services.GetService<WebProjectOfferState>())));

		app.MapPost("/api/web", async (
			WebRuntimeInfo info,
			IServiceProvider services,
			DevServerCommand command) =>
		{
			// Trimming and lowercasing means " Restart " becomes "restart"; a null command or
			// action gives null, which fails the pattern below and yields 400.
			var action = command?.Action?.Trim().ToLowerInvariant();
			if (action is not ("start" or "stop" or "restart"))
			{
				return Results.BadRequest(new { reason = "unknown_action", message = "Unknown app command." });
			}

			// The supervisor is resolved optionally, so a missing registration becomes a 409
			// naming the active mode instead of a request-time activation failure.
			var supervisor = services.GetService<DevServerSupervisor>();
			if (supervisor is null)
			{
				return Results.Conflict(new
				{
					reason = "catalog_path_unusable",
					message = $"App control is unavailable in mode {info.ModeId} ({info.ModeLabel}); " +
						"the catalog path is unusable.",
					activeMode = info.ModeId
				});
			}

			var status = supervisor.Status;
			// The or-pattern covers both actions, so start is still passed through for an
			// externally owned server and the supervisor decides.
			if (status.Ownership == DevServerOwnership.External
				&& action is "stop" or "restart")
			{
				return Results.Conflict(new
				{
					reason = "external_dev_server",
					message = "The dev server is managed outside this console.",
					app = Describe(status)
				});
			}

			try
			{
				if (action == "start")
				{
					// Only start carries the fingerprint, which the client echoes from an earlier
					// dependency_mismatch response to acknowledge that exact condition.
					await supervisor.StartOnRequestAsync(command?.Fingerprint);
				}
				else if (action == "stop")
				{
					await supervisor.StopOnRequestAsync();
				}
				else
				{
					await supervisor.RestartOnRequestAsync();
				}
			}
			catch (DependencyMismatchException ex)
			{
				// The condition is reported with acknowledged false, giving the client the
				// fingerprint to resend with start.
				return Results.Conflict(new
				{
					reason = "dependency_mismatch",
					message = ex.Message,
					dependency = DescribeDependencies(ex.Condition, acknowledged: false)
				});
			}
			catch (InvalidOperationException ex)
			{
				// Any InvalidOperationException from the supervisor is reported under the
				// external_dev_server reason with its message.
				return Results.Conflict(new { reason = "external_dev_server", message = ex.Message });
			}

			// Status is rebuilt after the awaited command, so the response reflects the state the
			// command left behind.
			return Results.Ok(BuildStatus(
				info,
				supervisor,
				services.GetService<WebProjectOfferState>()));
		});
	}

	/// <summary>Status body: mode, workspace, paths, app state and the project offers an idle
	/// launch is waiting on.</summary>
	public static object BuildStatus(
		WebRuntimeInfo info,
		DevServerSupervisor? supervisor,
		WebProjectOfferState? offers = null)
	{
		// urlPrefix carries the published viewer/model URL prefix so the page
		// can resolve model URLs under the mounted path.
		return new
		{
			activeMode = info.ModeId,
			activeLabel = info.ModeLabel,
			workspaceIdentity = info.WorkspaceIdentity,
			hasWorkspace = info.HasWorkspace,
			viewerUrl = info.ViewerUrl,
			connectPort = info.ConnectPort,
			urlPrefix = info.ModelLayout.UrlPrefix,
			paths = info.Paths().Select(path => new
			{
				key = path.Key,
				label = path.Label,
				path = path.Path,
				unavailableReason = path.UnavailableReason,
				unavailableSummary = path.UnavailableSummary,
				note = path.Note
			}),
			app = supervisor is null ? null : Describe(supervisor.Status),
			offers = (offers?.Offers ?? System.Array.Empty<WebProjectOffer>()).Select(Describe)
		};
	}

	public static object Describe(WebProjectOffer offer) =>
		new
		{
			projectRoot = offer.ProjectRoot,
			devRoot = offer.DevRoot,
			devPort = offer.DevPort,
			configuredProjectRoot = offer.ConfiguredProjectRoot,
			conflict = offer.IsConflict
		};

	/// <summary>
	/// Enum names are lowercased, so DevServerOwnership.External is sent as "external"; the
	/// dependency block is null when the status has no condition.
	/// </summary>
	public static object Describe(DevServerStatus status) =>
		new
		{
			state = status.State.ToString().ToLowerInvariant(),
			ownership = status.Ownership.ToString().ToLowerInvariant(),
			port = status.Port,
			message = status.Message,
			canStart = status.CanStart,
			canStop = status.CanStop,
			canRestart = status.CanRestart,
			dependency = DescribeDependencies(status.Dependencies, status.DependenciesAcknowledged)
		};

	/// <summary>Dependency condition as state and fingerprints only; null when there is
	/// none.</summary>
	public static object? DescribeDependencies(DependencyCondition? condition, bool acknowledged) =>
		condition is null
			? null
			: new
			{
				state = condition.State.ToString().ToLowerInvariant(),
				fingerprint = condition.Fingerprint,
				recordedFingerprint = condition.RecordedFingerprint,
				acknowledged
			};
}
