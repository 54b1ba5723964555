/*
 * Immutable records name a document by project and document id, describe one writer lease on it,
 * and report the outcome of a lease request, with HeldBy kept out of JSON by both serializers.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.WebSockets;
using System.Xml.Serialization;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace dalnebex.Connect.Core
{
    /// <summary>
    /// Identifies a document by project id and document id.
    /// </summary>
    public sealed record DocumentKey(string ProjectId, string DocumentId);

    /// <summary>One writer seat on a document.</summary>
    public sealed record DocumentLease(string LeaseId, string OwnerSession, DocumentKey DocumentKey)
    {
        /// <summary>
        /// Defaults to the UTC time the record is created unless an init setter supplies another
        /// value.
        /// </summary>
        public DateTimeOffset Since { get; init; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Built once at construction by prefixing "L" to OwnerSession, so session "s1" gives
        /// "Ls1"; neither serializer writes it.
        /// </summary>
        [JsonIgnore, Newtonsoft.Json.JsonIgnore] public string SeatHolderId { get; } = "L" + OwnerSession;
    }

    public sealed record DocumentLeaseResult(
        bool Ok, string? Reason = null, string? LeaseId = null, DocumentKey? WebDocument = null,
        long RetryAfterMs = 0, long TakenOverAgoMs = 0,
        [property: JsonIgnore, Newtonsoft.Json.JsonIgnore] DocumentLease? HeldBy = null);
}
