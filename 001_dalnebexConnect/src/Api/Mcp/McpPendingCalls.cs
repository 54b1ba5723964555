using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dalnebex.Connect.Api.Mcp
{
    /// <summary>
    /// Bounded state for MCP calls whose tool execution continues inside Web.
    /// It only stores completed UTF-8 payloads for replay or expiry.
    /// </summary>
    public sealed class McpPendingCalls
    {
        /// <summary>
        /// Counted from registration, not completion. A result completed four minutes in stays
        /// retrievable for about one more minute.
        /// </summary>
        public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
        public const int MaxEntries = 64;
        /// <summary>
        /// 32 MiB, i.e. 33,554,432 UTF-8 bytes across all stored answers.
        /// </summary>
        public const long MaxTotalBytes = 32L * 1024L * 1024L;

        private readonly Func<DateTimeOffset> _clock;
        private readonly object _gate = new object();
        private readonly LinkedList<Entry> _order = new LinkedList<Entry>();
        private readonly Dictionary<long, LinkedListNode<Entry>> _byCall = new Dictionary<long, LinkedListNode<Entry>>();
        private long _totalBytes;

        public McpPendingCalls(Func<DateTimeOffset> clock = null)
        {
            // Every expiry decision reads this clock, so a test can inject its own.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public int RunningCount
        {
            get
            {
                lock (_gate)
                {
                    Sweep();

                    // Counts after sweeping, so calls past the TTL are not included.
                    return _order.Count(entry => entry.State == McpPendingState.Running);
                }
            }
        }

        public void Register(
            string sessionId,
            long callId,
            string tool,
            McpPendingTarget target = null)
        {
            lock (_gate)
            {
                Sweep();

                // Re-registering a callId drops the old entry and its bytes. The new entry starts
                // fresh.
                if (_byCall.Remove(callId, out var duplicate))
                    Drop(duplicate, alreadyUnmapped: true);

                var node = _order.AddLast(new Entry(sessionId, callId, tool, _clock(), target));
                _byCall[callId] = node;

                // This evicts the oldest entry whatever its state, a running one included. The
                // 65th registration drops the first.
                while (_order.Count > MaxEntries)
                    Drop(_order.First, false);
            }
        }

        /// <summary>
        /// Rolls back a call that was registered but refused before admission or execution started.
        /// </summary>
        public void Withdraw(long callId)
        {
            lock (_gate)
            {
                if (_byCall.Remove(callId, out var node))
                    Drop(node, alreadyUnmapped: true);
            }
        }

        /// <summary>
        /// Completes one running tool call without blocking the MCP request pipeline.
        /// </summary>
        public bool Complete(long callId, bool failed, string text)
        {
            lock (_gate)
            {
                Sweep();

                // Only a Running entry accepts a result. After cancel, expiry or eviction, a late
                // result is discarded and false is returned.
                if (!_byCall.TryGetValue(callId, out var node) || node.Value.State != McpPendingState.Running)
                    return false;

                node.Value.State = failed ? McpPendingState.DoneError : McpPendingState.Done;
                node.Value.Text = text;
                // Counted in UTF-8 bytes, so "é" adds 2.
                node.Value.Bytes = Encoding.UTF8.GetByteCount(text);
                _totalBytes += node.Value.Bytes;

                // This may evict the entry just completed if it is the oldest. Complete still
                // returns true.
                while (_totalBytes > MaxTotalBytes)
                {
                    var first = _order.First;
                    if (first == null)
                        break;

                    Drop(first);
                }

                return true;
            }
        }

        /// <summary>
        /// Records a session-owned cancellation. Work already accepted by the business thread may still finish,
        /// so the stored result remains available until its TTL expires.
        /// If the request can no longer be authorized, only opaque recovery data is exposed.
        /// </summary>
        public McpPendingSnapshot Cancel(string sessionId, long callId, Func<McpPendingTarget, bool> allow = null)
        {
            lock (_gate)
            {
                Sweep();

                // Another session's callId looks exactly like an unknown one.
                if (!_byCall.TryGetValue(callId, out var node) || node.Value.SessionId != sessionId)
                    return new McpPendingSnapshot(callId, null, McpPendingState.Expired);

                var target = node.Value.Target;
                // An entry without a target is never passed to allow.
                if (target != null && allow != null && !allow(target))
                    return BlockedSnapshot(node.Value);

                // Done, DoneError and Expired stay as they are and are returned with their text.
                if (node.Value.State == McpPendingState.Running)
                    node.Value.State = McpPendingState.Cancelled;

                return Snapshot(node.Value);
            }
        }

        /// <summary>
        /// Queries the caller's own still-retained operation. Completed and failed results remain replayable together
        /// with their own terminal state until the TTL expires. Blocked results omit payload and live status.
        /// </summary>
        public McpPendingSnapshot Query(string sessionId, long callId, Func<McpPendingTarget, bool> allow = null)
        {
            lock (_gate)
            {
                Sweep();

                if (!_byCall.TryGetValue(callId, out var node) || node.Value.SessionId != sessionId)
                    return new McpPendingSnapshot(callId, null, McpPendingState.Expired);

                var target = node.Value.Target;
                if (target != null && allow != null && !allow(target))
                    return BlockedSnapshot(node.Value);

                return Snapshot(node.Value);
            }
        }

        public void ExpireSession(string sessionId)
        {
            ExpireWhere(entry => entry.SessionId == sessionId);
        }

        public void ExpireAll()
        {
            ExpireWhere(_ => true);
        }

        /// <summary>
        /// Invalidates retained target-pinned operations when the process-wide default target changes.
        /// Fixed-target async operations remain pollable for their own target.
        /// </summary>
        public void ExpireDefaultTarget()
        {
            // A null target counts as not fixed, so untargeted calls expire as well.
            ExpireWhere(entry => entry.Target?.Fixed != true);
        }

        /// <summary>
        /// Invalidates retained operations whose opaque external connection ID matches a closed websocket.
        /// Call IDs are never used as WebSocket identities.
        /// </summary>
        public void ExpireConnection(long connectionId)
        {
            ExpireWhere(entry => entry.Target?.ConnectionId == connectionId);
        }

        private void ExpireWhere(Func<Entry, bool> predicate)
        {
            // No sweep runs here and only Running entries change. Expired entries stay until the
            // TTL or a cap removes them.
            lock (_gate)
            {
                foreach (var entry in _order)
                {
                    if (entry.State == McpPendingState.Running && predicate(entry))
                        entry.State = McpPendingState.Expired;
                }
            }
        }

        private static McpPendingSnapshot Snapshot(Entry entry)
        {
            return new McpPendingSnapshot(entry.CallId, entry.Tool, entry.State, entry.Text, entry.Target);
        }

        private static McpPendingSnapshot BlockedSnapshot(Entry entry)
        {
            return new McpPendingSnapshot(entry.CallId, entry.Tool, McpPendingState.Blocked, null, entry.Target);
        }

        private void Sweep()
        {
            var now = _clock();

            // This relies on _order being in registration order, which AddLast with the clock
            // gives. It stops at the first entry still inside the TTL.
            while (_order.First is {} node && now - node.Value.TimedOutAt > Ttl)
                Drop(node);
        }

        private void Drop(LinkedListNode<Entry> node, bool alreadyUnmapped = false)
        {
            if (!alreadyUnmapped)
                _byCall.Remove(node.Value.CallId);

            // A running entry has Bytes 0, so dropping it leaves _totalBytes unchanged.
            _totalBytes -= node.Value.Bytes;
            _order.Remove(node);
        }

        private sealed class Entry
        {
            public Entry(string sessionId, long callId, string tool, DateTimeOffset timedOutAt, McpPendingTarget target)
            {
                SessionId = sessionId;
                CallId = callId;
                Tool = tool;
                TimedOutAt = timedOutAt;
                Target = target;
            }

            public string SessionId { get; }
            public long CallId { get; }
            public string Tool { get; }
            public DateTimeOffset TimedOutAt { get; }
            public McpPendingTarget Target { get; }
            public McpPendingState State { get; set; }
            public string Text { get; set; }
            public long Bytes { get; set; }
        }
    }
}
