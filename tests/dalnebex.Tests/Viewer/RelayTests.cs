using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>
/// The multi-user relay (<c>/relay</c>, MultiuserRelayBridge) and the host's scene checkpoint
/// (<c>/{roomId}/scene/blob</c>, MultiuserBlobStore) through the composed host with real WebSocket clients; then the
/// rules: host and member keys, wrong keys, blob size and total limits.
/// </summary>
[Collection(GatewayCollection.Name)]
public class RelayTests
{
    /// <summary>
    /// The host key travels in X-Connect-Host-Key; a null key leaves the header out, so a request
    /// with no key at all can be tested.
    /// </summary>
    private static HttpRequestMessage Put(string roomId, string? hostKey, HttpContent content)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, "/" + roomId + "/scene/blob") { Content = content };
        if (hostKey is not null) request.Headers.Add("X-Connect-Host-Key", hostKey);
        return request;
    }

    /// <summary>
    /// Reads send whichever key they are given in X-Connect-Room-Key, and a host key is accepted
    /// there too. The method parameter lets a HEAD request use the same route.
    /// </summary>
    private static HttpRequestMessage Get(string roomId, string? roomKey, HttpMethod? method = null)
    {
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, "/" + roomId + "/scene/blob");
        if (roomKey is not null) request.Headers.Add("X-Connect-Room-Key", roomKey);
        return request;
    }

    /// <summary>
    /// Repeatable content: byte i is (i * 7 + seed) cut to one byte, so seed 1 starts 1, 8, 15.
    /// Another seed gives different bytes of the same length, which tells a replaced checkpoint
    /// from the old one.
    /// </summary>
    private static byte[] Bytes(int count, byte seed = 1) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

    /// <summary>Body sent chunked, without a declared length.</summary>
    private sealed class ChunkedContent(byte[] data) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(data).AsTask();
        /// <summary>
        /// Reporting no length makes HttpClient send the body chunked with no Content-Length, so
        /// the size limit has to be enforced while the body is read, not from a header.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = -1; return false; }
    }

    /// <summary>
    /// Hosts a room on a new relay socket and returns the keys from the hosted reply. The caller
    /// owns the returned Viewer and must dispose it.
    /// </summary>
    private static async Task<(Viewer Host, string RoomId, string HostKey, string RoomKey)> HostRoomAsync(Uri http, string name)
    {
        var host = await Viewer.OpenAsync(http, "/relay");
        await host.SendAsync(new { type = "host", name });
        var hosted = await host.NextAsync("hosted");
        return (host, (string)hosted["roomId"]!, (string)hosted["hostKey"]!, (string)hosted["roomKey"]!);
    }

    [Fact]
    public async Task Relay_room_checkpoint_and_removal_through_the_composed_host()
    {
        // A one-second grace lets the room be removed after the host leaves well within
        // NextAsync's 15 s wait.
        await using var gateway = await GatewayHost.StartAsync(extraArgs: ["--Multiuser:HostGrace=00:00:01"]);
        var http = gateway.Client.BaseAddress!;
        var (host, roomId, hostKey, roomKey) = await HostRoomAsync(http, "host");
        await using var _ = host;
        Assert.Matches("^[A-Z2-9]{6}$", roomId);
        Assert.NotEqual(hostKey, roomKey);

        await using var member = await Viewer.OpenAsync(http, "/relay");
        await member.SendAsync(new { type = "join", roomId, roomKey, name = "anna", color = "#f00" });
        var joined = await member.NextAsync("joined");
        Assert.True((bool)joined["hostPresent"]!);
        var memberId = (long)joined["clientId"]!;
        Assert.Equal("anna", (string)(await host.NextAsync("member_joined"))["name"]!);

        // Host frames reach the members, member frames the host, each stamped with the sender.
        await host.SendAsync(new { type = "relay", payload = new { pose = 1 } });
        var fromHost = await member.NextAsync("relay");
        Assert.Equal(1, (int)fromHost["payload"]!["pose"]!);
        await member.SendAsync(new { type = "relay", payload = new { click = "valve" } });
        var fromMember = await host.NextAsync("relay");
        Assert.Equal("valve", (string)fromMember["payload"]!["click"]!);
        Assert.Equal(memberId, (long)fromMember["from"]!);

        // The host stores a checkpoint, the member reads it back.
        var scene = Bytes(5000);
        var stored = await gateway.Client.SendAsync(Put(roomId, hostKey, new ByteArrayContent(scene)));
        Assert.Equal(HttpStatusCode.NoContent, stored.StatusCode);
        var read = await gateway.Client.SendAsync(Get(roomId, roomKey));
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        Assert.Equal(scene, await read.Content.ReadAsByteArrayAsync());
        var head = await gateway.Client.SendAsync(Get(roomId, roomKey, HttpMethod.Head));
        Assert.Equal(5000, head.Content.Headers.ContentLength);

        // The host leaves: members are told, and after the grace the room and its checkpoint are removed.
        await host.DisposeAsync();
        // After room_closed the room key opens nothing: the read is 403, not the 404 of a room
        // without a checkpoint.
        await member.NextAsync("host_left");
        await member.NextAsync("room_closed");
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Get(roomId, roomKey))).StatusCode);
        // Once the room is closed the member is in no room, so a relay frame is answered with
        // not_in_room.
        await member.SendAsync(new { type = "relay", payload = 1 });
        await member.ErrorAsync("not_in_room");
    }

    [Fact]
    public async Task Relay_authorisation_host_and_member_keys()
    {
        await using var gateway = await GatewayHost.StartAsync();
        var http = gateway.Client.BaseAddress!;
        var (host, roomId, hostKey, roomKey) = await HostRoomAsync(http, "host");
        await using var _ = host;

        // Before joining nothing is relayed; a wrong room key or an unknown room is refused.
        await using var stranger = await Viewer.OpenAsync(http, "/relay");
        await stranger.SendAsync(new { type = "relay", payload = 1 });
        await stranger.ErrorAsync("not_in_room");
        await stranger.SendAsync(new { type = "join", roomId, roomKey = "wrong" });
        await stranger.ErrorAsync("join_refused");
        // This is not awaited with ErrorAsync, because that would return the same first
        // join_refused again. The count below checks that this second refusal also arrived.
        await stranger.SendAsync(new { type = "join", roomId = "ZZZZZZ", roomKey });
        // A rehost needs the host key and a room whose host has gone.
        await stranger.SendAsync(new { type = "rehost", roomId, hostKey });
        await stranger.ErrorAsync("rehost_refused");
        Assert.Equal(2, stranger.Received.Count(m => (string?)m["code"] == "join_refused"));

        // Uploads need the host key: none, the room key or a wrong one are refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Put(roomId, null, new ByteArrayContent(Bytes(10))))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Put(roomId, roomKey, new ByteArrayContent(Bytes(10))))).StatusCode);
        // A valid host key on an unknown room is 403, the same as a wrong key, not 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Put("ZZZZZZ", hostKey, new ByteArrayContent(Bytes(10))))).StatusCode);

        // Reads need a key of the room (room or host key); nothing stored yet is 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Get(roomId, null))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Get(roomId, "wrong"))).StatusCode);
        // 404 comes only after the key has been accepted, and nothing has been stored yet.
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.Client.SendAsync(Get(roomId, roomKey))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await gateway.Client.SendAsync(Put(roomId, hostKey, new ByteArrayContent(Bytes(10))))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await gateway.Client.SendAsync(Get(roomId, hostKey))).StatusCode);

        // The host key of one room opens no other room.
        var (other, otherId, _, otherRoomKey) = await HostRoomAsync(http, "other");
        await using var __ = other;
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Put(otherId, hostKey, new ByteArrayContent(Bytes(10))))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gateway.Client.SendAsync(Get(otherId, roomKey))).StatusCode);
        // The other room opens with its own key and has no checkpoint, so the 403s above come from
        // the key and not from the room's state.
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.Client.SendAsync(Get(otherId, otherRoomKey))).StatusCode);
    }

    [Fact]
    public async Task Relay_checkpoint_size_and_total_limits()
    {
        // One checkpoint may be at most 1024 bytes, and all rooms together at most 1536. Two full
        // checkpoints (2048) cannot both be kept.
        await using var gateway = await GatewayHost.StartAsync(extraArgs:
            ["--Multiuser:MaxBlobBytes=1024", "--Multiuser:MaxTotalBlobBytes=1536"]);
        var http = gateway.Client.BaseAddress!;
        var (a, roomA, keyA, roomKeyA) = await HostRoomAsync(http, "a");
        await using var _ = a;
        var (b, roomB, keyB, _) = await HostRoomAsync(http, "b");
        await using var __ = b;

        // Larger than one checkpoint may be: declared or streamed, 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge,
            (await gateway.Client.SendAsync(Put(roomA, keyA, new ByteArrayContent(Bytes(2000))))).StatusCode);
        // With no declared length the refusal has to come while the body streams in.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge,
            (await gateway.Client.SendAsync(Put(roomA, keyA, new ChunkedContent(Bytes(2000))))).StatusCode);
        // Neither refused upload left a partial checkpoint behind.
        Assert.Equal(HttpStatusCode.NotFound, (await gateway.Client.SendAsync(Get(roomA, roomKeyA))).StatusCode);

        // At the limit it is stored; a second room beyond the store's total gets 507.
        Assert.Equal(HttpStatusCode.NoContent,
            (await gateway.Client.SendAsync(Put(roomA, keyA, new ByteArrayContent(Bytes(1024))))).StatusCode);
        // 1024 already held plus 1024 would be 2048, more than the 1536 total, so the store
        // refuses with 507.
        Assert.Equal(HttpStatusCode.InsufficientStorage,
            (await gateway.Client.SendAsync(Put(roomB, keyB, new ByteArrayContent(Bytes(1024))))).StatusCode);
        // Replacing a room's checkpoint counts only its growth; a smaller one frees room for others.
        Assert.Equal(HttpStatusCode.NoContent,
            (await gateway.Client.SendAsync(Put(roomA, keyA, new ByteArrayContent(Bytes(500, 3))))).StatusCode);
        Assert.Equal(Bytes(500, 3), await (await gateway.Client.SendAsync(Get(roomA, roomKeyA))).Content.ReadAsByteArrayAsync());
        // 500 + 1024 = 1524 fits within 1536. If room A's old 1024 still counted, the total would
        // be 2048 and the upload would get 507.
        Assert.Equal(HttpStatusCode.NoContent,
            (await gateway.Client.SendAsync(Put(roomB, keyB, new ByteArrayContent(Bytes(1024))))).StatusCode);
    }
}
