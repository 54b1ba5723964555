using System.Security.Cryptography;
using dalnebex.Connect.Core;

namespace dalnebex.Connect.Api;

/// <summary>The browser's hold on the editing seat. Acquire mints the opaque 128-bit token;
/// renew and release authorize by it.</summary>
public static class WriteSeatEndpoints
{
	public const string Header = "X-Connect-Seat";

	public static void MapWriteSeatEndpoints(this WebApplication app)
	{
		// Acquire contends with the whole document critical section: admission reads the
		// config/inputs fingerprints and config mutations hold this lease across their
		// fingerprint guard, so the seat can never answer from a pre-lease snapshot while a
		// writer is mid-section.
		app.MapPost("/api/seat/acquire", async (
			WriteSeatRegistry seats, ConfigStore config, HttpContext context) =>
		{
			using var document = await config.DocumentLease.EnterAsync(context.RequestAborted);
			// 16 random bytes become a 32-character lowercase hex token. Renew and release
			// authorize by it, so it is the browser's only proof of holding the seat.
			var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
			// Renew and release must build this same "browser-seat:" id, or they address a
			// different holder.
			var decision = seats.TryEnsure("browser-seat:" + token, recover: false);
			return decision.Ok
				? Results.Ok(new { seatId = token, leaseSeconds = 60, generation = decision.Generation })
				: Refused("seat_held", decision);
		});

		app.MapPost("/api/seat/renew", async (
			string token, WriteSeatRegistry seats, ConfigStore config, HttpContext context) =>
		{
			using var document = await config.DocumentLease.EnterAsync(context.RequestAborted);
			// Acquire shows that TryEnsure can take a free seat. Without this check, a token that
			// had lost the seat would quietly win it back instead of getting seat_lost.
			if (!seats.Holds("browser-seat:" + token))
			{
				return Refused("seat_lost", Blocking(seats));
			}

			var decision = seats.TryEnsure("browser-seat:" + token, recover: false);
			return decision.Ok
				? Results.Ok(new { leaseSeconds = 60, generation = decision.Generation })
				: Refused("seat_held", decision);
		});

		app.MapDelete("/api/seat/release", async (
			string token, WriteSeatRegistry seats, ConfigStore config, HttpContext context) =>
		{
			// No Holds check here, so releasing a token that holds nothing still answers 204.
			using var document = await config.DocumentLease.EnterAsync(context.RequestAborted);
			seats.Release("browser-seat:" + token);
			return Results.NoContent();
		});
	}

	/// <summary>A refused renew names the live holder, preferring one that is not a candidate
	/// session.</summary>
	internal static WriteSeatDecision Blocking(WriteSeatRegistry seats)
	{
		var info = seats.Info();
		// The first non-candidate holder is preferred, else any holder. With no holders, holder
		// and since are null.
		var holder = info.Holders.FirstOrDefault(h => h.Kind != "candidate-session") ??
			info.Holders.FirstOrDefault();
		return new WriteSeatDecision(
			false,
			holder?.Id,
			holder?.Since,
			info.Generation,
			null,
			info.FailClosed is null ? null : "The editing seat is failing closed.",
			0L,
			0L);
	}

	/// <summary>
	/// Always 409. The reason field appears only when the decision carries one.
	/// </summary>
	internal static IResult Refused(string code, WriteSeatDecision decision) =>
		decision.Reason is null
			? Results.Json(new { error = code, holder = decision.Holder, since = decision.Since }, statusCode: 409)
			: Results.Json(new { error = code, holder = decision.Holder, since = decision.Since, reason = decision.Reason }, statusCode: 409);
}
