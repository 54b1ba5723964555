/*
 * Relays JSON frames over WebSockets between rooms of one host and any number of members.
 * HandleClientAsync owns one socket: it applies per-address connection caps, an idle timeout and
 * size and rate limits, then passes each parsed object to OnMessageAsync, which hosts, rehosts,
 * joins, leaves or relays. Room and per-address tables share one lock, never held across an await;
 * sends go to target snapshots after it is released. When a socket ends, Leave marks the host gone
 * or the room empty, and ExecuteAsync removes such rooms once their timeouts pass.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dalnebex.Connect;

/// <summary>
/// Multi-user room relay behind <c>/relay</c>. A host opens a room (<c>{type:"host"}</c> → <c>hosted</c> with a
/// six-character room id, a host key and a room key); members join with the room key (<c>join</c> → <c>joined</c>);
/// <c>relay</c> frames from the host go to all members (or one, <c>to</c>), frames from a member go to the host.
/// A host that drops may come back with its host key (<c>rehost</c>) within <see cref="MultiuserRelayOptions.HostGrace"/>;
/// afterwards, or when a room stays empty, the room is removed (<see cref="RoomRemoved"/>).
/// </summary>
public sealed class MultiuserRelayBridge : BackgroundService
{
    /// <summary>
    /// 32 characters, so a six-character id has 32^6 = 1,073,741,824 possible values.
    /// </summary>
    private const string RoomAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly MultiuserRelayOptions _options;
    private readonly ILogger<MultiuserRelayBridge> _logger;
    private readonly object _gate = new();
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    /// <summary>
    /// Open sockets per address, raised on accept and lowered in HandleClientAsync's finally; the
    /// entry is removed instead of reaching zero.
    /// </summary>
    private readonly Dictionary<string, int> _connectionsPerIp = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<DateTimeOffset>> _joinsPerIp = new(StringComparer.Ordinal);
    private long _nextClientId;

    public MultiuserRelayBridge(MultiuserRelayOptions options, ILogger<MultiuserRelayBridge> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>Raised with the room id after a room was removed.</summary>
    public event Action<string>? RoomRemoved;

    private DateTimeOffset Now => _options.TimeProvider.GetUtcNow();

    /// <summary>
    /// Only the host key passes here, while AuthorizeMember below accepts the host key as well as
    /// the room key.
    /// </summary>
    public bool AuthorizeHost(string roomId, string? hostKey)
    {
        lock (_gate) return _rooms.TryGetValue(roomId, out var room) && KeyEquals(room.HostKey, hostKey);
    }

    public bool AuthorizeMember(string roomId, string? roomKey)
    {
        lock (_gate)
            return _rooms.TryGetValue(roomId, out var room)
                   && (KeyEquals(room.RoomKey, roomKey) || KeyEquals(room.HostKey, roomKey));
    }

    /// <summary>Serves one relay socket until it closes.</summary>
    public async Task HandleClientAsync(WebSocket socket, string ip, CancellationToken ct)
    {
        lock (_gate)
        {
            _connectionsPerIp.TryGetValue(ip, out var count);
            // Check and increment share one lock, so concurrent accepts from one address cannot
            // exceed the cap. A refused socket is closed without awaiting and returns before the
            // try, so the finally never decrements for it.
            if (count >= _options.MaxConnectionsPerIp)
            {
                _ = socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "too many connections", CancellationToken.None);
                return;
            }
            _connectionsPerIp[ip] = count + 1;
        }

        var peer = new Peer(socket, Interlocked.Increment(ref _nextClientId), ip, _options);
        try
        {
            var preJoin = 0;
            var windowStart = Now;
            var inWindow = 0;
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // A new linked source per message restarts the ZombieTimeout clock on each
                // arrival; if it fires while ct is still live, the loop ends as if the peer had
                // gone.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(_options.ZombieTimeout);
                string? text;
                try { text = await ReceiveAsync(socket, _options.MaxMessageBytes, idle.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
                // Null means the peer closed or sent a message larger than MaxMessageBytes.
                if (text is null) break;

                // Per-second message budget: hosts stream state, members send little.
                if (Now - windowStart >= TimeSpan.FromSeconds(1)) { windowStart = Now; inWindow = 0; }
                // Messages over the per-second budget are dropped without reply; this check comes
                // first, so dropped messages do not count toward MaxPreJoinMessages.
                if (++inWindow > (peer.IsHost ? _options.HostRateMax : _options.ClientRateMax)) continue;
                // Counts messages handled while the peer has no room, failed host or join attempts
                // included; exceeding the limit closes the socket.
                if (peer.Room is null && ++preJoin > _options.MaxPreJoinMessages)
                {
                    await peer.CloseAsync(WebSocketCloseStatus.PolicyViolation, "join first").ConfigureAwait(false);
                    break;
                }

                JsonObject? message;
                try { message = JsonNode.Parse(text) as JsonObject; }
                catch (JsonException) { message = null; }
                // Anything that is not a JSON object, such as an array or invalid text, gets
                // bad_message and the connection stays open.
                if (message is null) { await peer.SendAsync(Error("bad_message")).ConfigureAwait(false); continue; }
                await OnMessageAsync(peer, message, text).ConfigureAwait(false);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            // Any socket that was in a room makes the room send host_left or member_left, however
            // the loop ended.
            Leave(peer);
            lock (_gate)
            {
                // With two sockets from one address, the first to end sets the count to 1 and the
                // second removes the entry.
                if (_connectionsPerIp.TryGetValue(ip, out var count) && count > 1) _connectionsPerIp[ip] = count - 1;
                else _connectionsPerIp.Remove(ip);
            }
        }
    }

    private async Task OnMessageAsync(Peer peer, JsonObject message, string raw)
    {
        // A missing or non-string type yields null and falls to the unknown_type reply.
        var type = AsString(message["type"]);
        switch (type)
        {
            case "host":
            {
                if (peer.Room is not null) { await peer.SendAsync(Error("already_in_room")).ConfigureAwait(false); return; }
                if (!TryProfile(peer, message, out var error)) { await peer.SendAsync(Error(error)).ConfigureAwait(false); return; }
                Room room;
                lock (_gate)
                {
                    // null! marks a refused creation so the error is sent after the lock is
                    // released; both the MaxRooms and the per-address MaxHostRoomsPerIp caps lead
                    // to room_limit.
                    if (_rooms.Count >= _options.MaxRooms) room = null!;
                    else if (_rooms.Values.Count(r => r.HostIp == peer.Ip) >= _options.MaxHostRoomsPerIp) room = null!;
                    else
                    {
                        string id;
                        // Ids are drawn again until an unused one comes up.
                        do id = RandomNumberGenerator.GetString(RoomAlphabet, 6); while (_rooms.ContainsKey(id));
                        room = new Room(id, NewKey(), NewKey(), peer.Ip) { Host = peer, LastActive = Now };
                        _rooms[id] = room;
                    }
                }
                if (room is null) { await peer.SendAsync(Error("room_limit")).ConfigureAwait(false); return; }
                peer.Room = room;
                peer.IsHost = true;
                await peer.SendAsync(new JsonObject
                {
                    ["type"] = "hosted", ["roomId"] = room.Id, ["hostKey"] = room.HostKey, ["roomKey"] = room.RoomKey,
                    ["clientId"] = peer.Id,
                }).ConfigureAwait(false);
                return;
            }
            case "rehost":
            {
                var roomId = AsString(message["roomId"]) ?? string.Empty;
                Room? room;
                lock (_gate)
                {
                    // Rehost needs a room with no current host and a matching host key, so a live
                    // host cannot be displaced; clearing HostLeftAt stops the HostGrace expiry.
                    room = _rooms.TryGetValue(roomId, out var found) && found.Host is null
                           && KeyEquals(found.HostKey, AsString(message["hostKey"])) ? found : null;
                    if (room is not null) { room.Host = peer; room.HostLeftAt = null; room.LastActive = Now; }
                }
                if (room is null) { await peer.SendAsync(Error("rehost_refused")).ConfigureAwait(false); return; }
                TryProfile(peer, message, out _);
                peer.Room = room;
                peer.IsHost = true;
                // Unlike the first hosted reply, this one carries no keys.
                await peer.SendAsync(new JsonObject { ["type"] = "hosted", ["roomId"] = room.Id, ["clientId"] = peer.Id })
                    .ConfigureAwait(false);
                await BroadcastAsync(room, new JsonObject { ["type"] = "host_returned" }, except: peer).ConfigureAwait(false);
                return;
            }
            case "join":
            {
                if (peer.Room is not null) { await peer.SendAsync(Error("already_in_room")).ConfigureAwait(false); return; }
                // The attempt is recorded before room and key are checked, so refused joins also
                // count toward the join rate.
                if (!AdmitJoin(peer.Ip)) { await peer.SendAsync(Error("join_rate")).ConfigureAwait(false); return; }
                if (!TryProfile(peer, message, out var error)) { await peer.SendAsync(Error(error)).ConfigureAwait(false); return; }
                var roomId = AsString(message["roomId"]) ?? string.Empty;
                Room? room;
                JsonArray members;
                lock (_gate)
                {
                    room = _rooms.TryGetValue(roomId, out var found) && KeyEquals(found.RoomKey, AsString(message["roomKey"]))
                        ? found : null;
                    // Adding a member clears EmptySince, cancelling the empty-room timeout.
                    if (room is not null) { room.Members[peer.Id] = peer; room.LastActive = Now; room.EmptySince = null; }
                    // Built inside the lock and excluding the joiner; empty when the join is
                    // refused.
                    members = new JsonArray(room?.Members.Values.Where(m => m != peer).Select(Describe).ToArray() ?? []);
                }
                if (room is null) { await peer.SendAsync(Error("join_refused")).ConfigureAwait(false); return; }
                peer.Room = room;
                await peer.SendAsync(new JsonObject
                {
                    ["type"] = "joined", ["roomId"] = room.Id, ["clientId"] = peer.Id, ["members"] = members,
                    ["hostPresent"] = room.Host is not null,
                }).ConfigureAwait(false);
                var joined = Describe(peer);
                joined["type"] = "member_joined";
                await BroadcastAsync(room, joined, except: peer).ConfigureAwait(false);
                return;
            }
            case "leave":
                Leave(peer);
                return;
            case "relay":
            {
                if (peer.Room is not { } room) { await peer.SendAsync(Error("not_in_room")).ConfigureAwait(false); return; }
                room.LastActive = Now;
                // Overwrites any from sent by the client, so receivers always see the sender's
                // real id.
                message["from"] = peer.Id;
                // Host frames go to members; member frames go only to the current host and are
                // dropped while none is present.
                if (peer.IsHost)
                {
                    // A numeric to targets one member and an unknown id is dropped silently; a
                    // missing or non-numeric to broadcasts to all members.
                    var to = message["to"] is JsonValue target && target.TryGetValue<long>(out var id) ? id : (long?)null;
                    if (to is { } single)
                    {
                        Peer? member;
                        lock (_gate) room.Members.TryGetValue(single, out member);
                        if (member is not null) await member.SendAsync(message).ConfigureAwait(false);
                    }
                    else await BroadcastAsync(room, message, except: peer).ConfigureAwait(false);
                }
                else if (room.Host is { } host)
                {
                    await host.SendAsync(message).ConfigureAwait(false);
                }
                return;
            }
            default:
                await peer.SendAsync(Error("unknown_type")).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// Nothing is stored on the peer unless all three checks pass. The avatar is kept as raw JSON
    /// text of any JSON value and measured in UTF-8 bytes; a missing name becomes empty.
    /// </summary>
    private bool TryProfile(Peer peer, JsonObject message, out string error)
    {
        error = string.Empty;
        var name = AsString(message["name"]) ?? string.Empty;
        if (name.Length > _options.MaxNameLength) { error = "name_too_long"; return false; }
        var avatar = message["avatar"]?.ToJsonString();
        if (avatar is not null && Encoding.UTF8.GetByteCount(avatar) > _options.MaxAvatarBytes) { error = "avatar_too_large"; return false; }
        var color = AsString(message["color"]);
        if (color is not null && color.Length > _options.MaxShortFieldLength) { error = "field_too_long"; return false; }
        peer.Name = name;
        peer.Avatar = avatar;
        peer.Color = color;
        return true;
    }

    private bool AdmitJoin(string ip)
    {
        lock (_gate)
        {
            var now = Now;
            if (!_joinsPerIp.TryGetValue(ip, out var joins)) _joinsPerIp[ip] = joins = new Queue<DateTimeOffset>();
            while (joins.Count > 0 && now - joins.Peek() > _options.JoinRateWindow) joins.Dequeue();
            if (joins.Count >= _options.JoinRateMax) return false;
            joins.Enqueue(now);
            return true;
        }
    }

    private void Leave(Peer peer)
    {
        // Clearing peer.Room first makes a second Leave, such as an explicit leave followed by the
        // socket closing, do nothing.
        if (peer.Room is not { } room) return;
        peer.Room = null;
        JsonObject notice;
        lock (_gate)
        {
            // A departing host starts the HostGrace countdown; a departing member that empties the
            // room starts the EmptyRoomTimeout countdown.
            if (peer.IsHost && room.Host == peer)
            {
                room.Host = null;
                room.HostLeftAt = Now;
                notice = new JsonObject { ["type"] = "host_left" };
            }
            else
            {
                room.Members.Remove(peer.Id);
                if (room.Members.Count == 0) room.EmptySince = Now;
                notice = new JsonObject { ["type"] = "member_left", ["clientId"] = peer.Id };
            }
        }
        peer.IsHost = false;
        // Not awaited, so Leave stays synchronous and can run inside HandleClientAsync's finally.
        _ = BroadcastAsync(room, notice, except: peer);
    }

    /// <summary>Removes rooms whose host did not return within the grace period or that stayed empty too long.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _options.TimeProvider);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                List<Room> expired;
                lock (_gate)
                {
                    var now = Now;
                    // A room whose host left goes after HostGrace even with members present; an
                    // empty room goes only when it also has no host. EmptySince at t with a
                    // 30-second timeout is removed on the first tick at or after t+30s.
                    expired = _rooms.Values.Where(r =>
                            (r.HostLeftAt is { } left && now - left >= _options.HostGrace)
                            || (r.EmptySince is { } empty && r.Members.Count == 0 && r.Host is null && now - empty >= _options.EmptyRoomTimeout))
                        .ToList();
                    // Removed from the table under the lock, so later joins and rehosts cannot
                    // find them; notification happens outside it.
                    foreach (var room in expired) _rooms.Remove(room.Id);
                }
                foreach (var room in expired) await CloseRoomAsync(room).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    private async Task CloseRoomAsync(Room room)
    {
        _logger.LogInformation("multiuser room {Room} removed", room.Id);
        // except null sends room_closed to every member and to the host if present.
        await BroadcastAsync(room, new JsonObject { ["type"] = "room_closed" }, except: null).ConfigureAwait(false);
        Peer[] members;
        lock (_gate) members = room.Members.Values.ToArray();
        // Clearing Room stops these members' later frames from being relayed; their sockets stay
        // open.
        foreach (var member in members) member.Room = null;
        // A throwing subscriber is logged and does not stop the sweep loop.
        try { RoomRemoved?.Invoke(room.Id); }
        catch (Exception ex) { _logger.LogWarning(ex, "multiuser RoomRemoved handler failed for {Room}", room.Id); }
    }

    private async Task BroadcastAsync(Room room, JsonObject message, Peer? except)
    {
        Peer[] targets;
        lock (_gate)
            targets = room.Members.Values.Append(room.Host).OfType<Peer>().Where(p => p != except).ToArray();
        foreach (var target in targets) await target.SendAsync(message).ConfigureAwait(false);
    }

    private static JsonObject Describe(Peer peer) => new()
    {
        ["clientId"] = peer.Id, ["name"] = peer.Name, ["color"] = peer.Color,
        ["avatar"] = peer.Avatar is null ? null : JsonNode.Parse(peer.Avatar),
    };

    private static JsonObject Error(string code) => new() { ["type"] = "error", ["code"] = code };

    private static string? AsString(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// 24 random bytes give a 48-character lowercase hex key.
    /// </summary>
    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// A null or empty presented key never matches; FixedTimeEquals returns false when the byte
    /// lengths differ.
    /// </summary>
    private static bool KeyEquals(string expected, string? presented)
        => !string.IsNullOrEmpty(presented)
           && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(presented));

    private static async Task<string?> ReceiveAsync(WebSocket socket, int maxBytes, CancellationToken ct)
    {
        // Fragments are read 8 KiB at a time into one stream until EndOfMessage.
        var buffer = new byte[8192];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                return null;
            }
            frame.Write(buffer, 0, result.Count);
            // Checked after every chunk: with MaxMessageBytes 10,000, the second 8,192-byte chunk
            // (16,384 total) triggers a MessageTooBig close and null.
            if (frame.Length > maxBytes)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "message too large", CancellationToken.None)
                    .ConfigureAwait(false);
                return null;
            }
            // GetBuffer avoids a copy; only the first Length bytes are decoded because the buffer
            // may be larger.
            if (result.EndOfMessage) return Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
        }
    }

    private sealed class Room(string id, string hostKey, string roomKey, string hostIp)
    {
        public string Id { get; } = id;
        public string HostKey { get; } = hostKey;
        public string RoomKey { get; } = roomKey;
        public string HostIp { get; } = hostIp;
        public Peer? Host { get; set; }
        public Dictionary<long, Peer> Members { get; } = new();
        public DateTimeOffset LastActive { get; set; }
        public DateTimeOffset? HostLeftAt { get; set; }
        public DateTimeOffset? EmptySince { get; set; }
    }

    private sealed class Peer(WebSocket socket, long id, string ip, MultiuserRelayOptions options)
    {
        /// <summary>
        /// Keeps one send at a time on the socket, as a WebSocket allows only one outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);
        private int _queued;
        public long Id { get; } = id;
        public string Ip { get; } = ip;
        public string? Name { get; set; }
        public string? Avatar { get; set; }
        public string? Color { get; set; }
        public Room? Room { get; set; }
        public bool IsHost { get; set; }

        /// <summary>Sends one frame; a peer whose queue overflows or that stalls past the send timeout is dropped.</summary>
        public async Task SendAsync(JsonObject message)
        {
            // _queued counts sends waiting or in progress; past MaxReliableQueue the peer is
            // closed with a policy violation instead of queuing more.
            if (Interlocked.Increment(ref _queued) > options.MaxReliableQueue)
            {
                Interlocked.Decrement(ref _queued);
                await CloseAsync(WebSocketCloseStatus.PolicyViolation, "send queue overflow").ConfigureAwait(false);
                return;
            }
            var payload = Encoding.UTF8.GetBytes(message.ToJsonString());
            // One timeout covers both the semaphore wait and the send; on timeout or socket
            // failure the socket is aborted.
            using var timeout = new CancellationTokenSource(options.SendTimeout);
            try
            {
                await _send.WaitAsync(timeout.Token).ConfigureAwait(false);
                try
                {
                    // A socket no longer open is skipped, so frames to closing peers are lost
                    // without error.
                    if (socket.State == WebSocketState.Open)
                        await socket.SendAsync(payload, WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);
                }
                finally { _send.Release(); }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
            {
                socket.Abort();
            }
            finally { Interlocked.Decrement(ref _queued); }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string reason)
        {
            // Close errors from a broken or disposed socket are swallowed.
            try { await socket.CloseOutputAsync(status, reason, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        }
    }
}
