#pragma warning disable CA1416

using dalnebex.Connect.Core;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Immutable;
using Newtonsoft.Json.Linq;

namespace dalnebex.Connect.Api;

/// <summary>Browser-web-UI write-command job records, looked up by id and by the submitting
/// caller.</summary>
public sealed class WebCommandJobs
{
	private readonly object gate = new();
	private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
	private readonly TimeProvider clock;

	public WebCommandJobs() : this(TimeProvider.System) { }

	internal WebCommandJobs(TimeProvider clock) =>
		this.clock = clock;

	/// <summary>
	/// 128 random bits as 32 lowercase hex characters; ids must not be guessable because Find hands
	/// back any id whose caller matches.
	/// </summary>
	internal static string RandomId()
		=> Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

	/// <summary>Caller identity for job polling: bind by visitor address plus protected account
	/// proof. The proof cookie is not URL-shared, so copied job ids cannot also borrow the admin
	/// candidate.</summary>
	internal static string Caller(HttpContext context)
		=> context.Connection.RemoteIpAddress?.ToString() + "|" + ConnectAccess.GetProof(context);

	internal Entry Add(string kind, string session, long? callId, string? innerJobId, string tab, string caller)
	{
		lock (gate)
		{
			Prune();
			// Prune runs first, so the 64-entry cap only evicts the oldest entry still inside the
			// 30-minute window.
			if (entries.Count >= 64)
			{
				entries.Remove(entries.Values.MinBy(e => e.Created).Id);
			}
			var entry = new Entry(RandomId(), kind, session, callId, innerJobId, tab, caller, clock.GetUtcNow());
			entries.Add(entry.Id, entry);
			return entry;
		}
	}

	internal Entry? Find(string id, string caller)
	{
		lock (gate)
		{
			Prune();
			// A caller mismatch returns null exactly like an unknown id, so a copied id reveals
			// nothing about the job.
			return entries.TryGetValue(id, out var entry) && entry.Caller == caller
				? entry
				: null;
		}
	}

	internal void Replace(Entry entry)
	{
		lock (gate)
		{
			// Only updates a live entry; one pruned or evicted in the meantime is not re-added.
			if (entries.ContainsKey(entry.Id))
				entries[entry.Id] = entry;
		}
	}

	/// <summary>One job record: the kind-specific ids plus the submitting caller and
	/// creation time (the clock is an injectable <see cref="TimeProvider"/> so 30-minute retention is
	/// provable without sleeping).</summary>
	internal sealed record Entry(
		string Id, string Kind, string Session, long? CallId,
		string? InnerJobId, string Tab, string Caller, DateTimeOffset Created);

	private void Prune()
	{
		// Finished results are retained for 30 minutes so a follower can still GET the job id
		// after the originating request surface has left the page; the entry cap alone would
		// evict a terminal result as soon as a later command arrived.
		var cutoff = clock.GetUtcNow() - TimeSpan.FromMinutes(30);
		// ToArray snapshots the values before removal; entries exactly 30 minutes old are dropped
		// too.
		foreach (var stale in entries.Values.Where(e => e.Created <= cutoff).ToArray())
		{
			entries.Remove(stale.Id);
		}
	}
}
