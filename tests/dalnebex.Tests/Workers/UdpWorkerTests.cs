/*
 * Runs a UdpWorker against a loopback UdpClient that plays the remote station, for both raw
 * fixed-layout framing and CODESYS NVL framing. Each socket test builds an InterfaceConfig from
 * JSON text, creates the worker and its SignalStore with Create, starts the worker and polls with
 * Until for status or store changes. It then either sends datagrams from the peer or filters the
 * worker's outgoing datagrams with Receive. Status details are read by name through a JObject, and
 * every started worker is stopped in a finally block. The last tests call the symbol table,
 * address parsers, segmenter and codecs directly, without sockets.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Protocols.Udp;
using dalnebex.Connect.Protocols.Udp.Nvl;
using dalnebex.Connect.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Workers;

/// <summary>
/// The UDP worker (raw fixed layout and CODESYS network variable lists) on loopback: the test is the
/// peer station, sending and receiving the datagrams itself.
/// </summary>
public class UdpWorkerTests
{
    /// <summary>The interface as the configuration file holds it, read as ConfigStore reads it.</summary>
    private static InterfaceConfig Interface(int localPort, int remotePort, string udp, string signals, string extra = "") =>
        JsonConvert.DeserializeObject<InterfaceConfig>($$"""
            {
              "id": "udp1", "type": "UDP", "updateCycleMs": 5, "reconnectDelaySec": 1 {{extra}},
              "udp": { "localBindAddress": "127.0.0.1", "localPort": {{localPort}}, "remoteHost": "127.0.0.1", "remotePort": {{remotePort}} {{udp}} },
              "signals": [ {{signals}} ]
            }
            """, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })!;

    /// <summary>
    /// Builds one signal entry. Name, address and type are pasted in unescaped, so they must not
    /// contain quotes. An empty type leaves the wire type to the address kind, as the parser test
    /// on EffectiveWireType shows for "REAL".
    /// </summary>
    private static string Signal(string name, string address, string type = "") =>
        $$"""{ "name": "{{name}}", "protocolAddress": "{{address}}", "type": "{{type}}" }""";

    /// <summary>As WorkerManager.CreateWorker builds it.</summary>
    private static (UdpWorker Worker, SignalStore Store) Create(InterfaceConfig config)
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
        // The write-seat gate opens by default so writes pass; the raw write test swaps in a
        // switchable flag to check the closed case.
        var worker = new UdpWorker(config, store, NullLogger<UdpWorker>.Instance) { WriteSeatGate = () => true };
        return (worker, store);
    }

    /// <summary>The peer station: a loopback UDP socket on a free port.</summary>
    private static UdpClient Peer() => new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// Reads the port the OS gave the socket when it was bound to port 0; the cast holds because
    /// these sockets are bound to IPEndPoints.
    /// </summary>
    private static int Port(UdpClient c) => ((IPEndPoint)c.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Binds a throwaway socket to an OS-chosen port and disposes it when the method returns, so
    /// the worker can bind that port afterwards.
    /// </summary>
    private static int FreePort()
    {
        using var probe = Peer();
        return Port(probe);
    }

    /// <summary>
    /// Keeps reading and discarding datagrams until the predicate accepts one. The worker keeps
    /// sending telegrams, and earlier ones may not yet carry every value the test set.
    /// </summary>
    private static async Task<byte[]> Receive(UdpClient peer, Func<byte[], bool> wanted, string what)
    {
        // A single 15-second deadline covers the whole loop, not each datagram.
        using var cts = new CancellationTokenSource(15000);
        try
        {
            while (true)
            {
                var r = await peer.ReceiveAsync(cts.Token);
                if (wanted(r.Buffer))
                    return r.Buffer;
            }
        }
        catch (OperationCanceledException)
        {
            // Assert.Fail already throws; the rethrow only ends this path in a throw, so the
            // method has no path without a return value.
            Assert.Fail("timed out waiting for " + what);
            throw;
        }
    }

    /// <summary>
    /// Serializing StatusDetails to a JObject lets tests read counters such as ShortDatagrams,
    /// Lists and ForeignLists by name without knowing the concrete type.
    /// </summary>
    private static JObject Details(UdpWorker worker) => JObject.FromObject(worker.StatusDetails!);

    /// <summary>A CODESYS NVL telegram as a CODESYS station sends it: "\0-S3", id, index, sub-index,
    /// items, length incl. the 20-byte header, counter, flags, checksum, then the data.</summary>
    private static byte[] Telegram(int list, int subIndex, int items, int counter, byte[] data, byte flags = 0)
    {
        // The 20 header bytes come before the data. For 206 data bytes the array is 226 long.
        // Bytes 4 to 7 and byte 19 are never written and stay zero.
        var t = new byte[20 + data.Length];
        // Byte 0 stays zero from the array allocation; only bytes 1 to 3 of the signature are set.
        t[1] = 0x2D; t[2] = 0x53; t[3] = 0x33;
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(8), (ushort)list);
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(10), (ushort)subIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(12), (ushort)items);
        // The length field counts header plus data, taken from the whole array.
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(14), (ushort)t.Length);
        // The counter is truncated to 16 bits.
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(16), (ushort)counter);
        t[18] = flags;
        data.CopyTo(t, 20);
        return t;
    }

    /// <summary>
    /// Big-endian raw layout: ready BOOL at 0, count INT at 1..4, speed REAL at 5..8. A raw INT
    /// takes four bytes here, which is why speed starts at 5.
    /// </summary>
    [Fact]
    public async Task Raw_ReceivedDatagram_ArrivesInTheStore_ShortDatagramsFlagTheFieldsBeyond()
    {
        using var peer = Peer();
        var localPort = FreePort();
        var (worker, store) = Create(Interface(localPort, Port(peer), """, "littleEndian": false""",
            string.Join(",", Signal("ready", "0:BOOL"), Signal("count", "1:INT"), Signal("speed", "5:REAL", "Outfloat"))));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the bind");
            Assert.Empty(worker.SignalIssues);
            // The receive length is the end of the last field: REAL at 5 plus 4 bytes gives 9.
            Assert.Equal(9, worker.ReceiveTelegramLength);

            var datagram = new byte[9];
            datagram[0] = 1;
            // The raw INT is written as a 4-byte big-endian integer to match littleEndian false.
            BinaryPrimitives.WriteInt32BigEndian(datagram.AsSpan(1), -123456);
            BinaryPrimitives.WriteSingleBigEndian(datagram.AsSpan(5), 2.5f);
            var to = new IPEndPoint(IPAddress.Loopback, localPort);
            await peer.SendAsync(datagram, to);
            // Waiting on the last field (speed) means the whole datagram has been applied before
            // the other values are checked.
            await Until(() => 2.5f.Equals(store.Get("speed")), "the received datagram");
            Assert.Equal(true, store.Get("ready"));
            Assert.Equal(-123456, store.Get("count"));
            // An empty signal type gives the address kind as the store type (the raw INT shows as
            // DINT); a given type such as Outfloat is kept as is.
            Assert.Equal("BOOL", store.GetType("ready"));
            Assert.Equal("DINT", store.GetType("count"));
            Assert.Equal("Outfloat", store.GetType("speed"));

            // a datagram of 5 bytes covers ready and count; speed keeps its value and carries an issue
            datagram[0] = 0;
            // Five bytes cover offsets 0..4, so ready and count are updated. Speed needs bytes
            // 5..8 and is left out.
            await peer.SendAsync(datagram.AsMemory(0, 5), to);
            // Ready going from true to false marks that the short datagram has been processed.
            await Until(() => false.Equals(store.Get("ready")), "the short datagram");
            await Until(() => worker.SignalIssues.Any(i => i.Signal == "speed" && i.Kind == SignalIssue.DatagramTooShort), "the short-datagram issue");
            Assert.Equal(2.5f, store.Get("speed"));
            // One short datagram was sent, so the counter is exactly 1.
            Assert.Equal(1L, (long)Details(worker)["ShortDatagrams"]!);
            Assert.StartsWith("127.0.0.1:", (string)Details(worker)["LastSender"]!);

            // Resending the full 9-byte datagram covers speed again, and its DatagramTooShort
            // issue is removed.
            await peer.SendAsync(datagram, to);
            await Until(() => worker.SignalIssues.Count == 0, "the issue to clear");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Write path: setpoint INT at 0..3, speedSet REAL at 4..7, start BOOL at 8, so the send
    /// telegram is 9 bytes. allowWebToPlc is passed through the extra argument at interface level.
    /// </summary>
    [Fact]
    public async Task Raw_StoreWritesReachThePeer_OnlyWithAllowWebToPlcAndAWriteSeat()
    {
        using var peer = Peer();
        var (worker, store) = Create(Interface(FreePort(), Port(peer), "",
            string.Join(",", Signal("setpoint", "0:INT", "SendInt"), Signal("speedSet", "4:REAL", "SendReal"), Signal("start", "8:BOOL", "SendBool")),
            """, "allowWebToPlc": true"""));
        // The local flag is captured by the lambda, so flipping seat later opens the gate without
        // rebuilding the worker.
        var seat = false;
        worker.WriteSeatGate = () => seat;
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the bind");
            Assert.Empty(worker.SignalIssues);
            Assert.Equal(9, worker.SendTelegramLength);

            // without a write seat the write is dropped and no telegram leaves
            store.Set("setpoint", 41);
            // With the gate closed, the pending write is consumed without sending. Available is
            // the number of bytes queued at the peer socket, so zero means no telegram had
            // arrived.
            await Until(() => worker.PendingWriteCount == 0, "the dropped write");
            Assert.Equal(0, peer.Available);

            seat = true;
            store.Set("setpoint", 42);
            store.Set("speedSet", 1.25f);
            store.Set("start", true);
            // Start is the last of the three writes, so a 9-byte telegram with byte 8 set to 1
            // already carries all three. The config sets no littleEndian and the values are read
            // little-endian.
            var telegram = await Receive(peer, t => t.Length == 9 && t[8] == 1, "the written telegram");
            Assert.Equal(42, BinaryPrimitives.ReadInt32LittleEndian(telegram));
            Assert.Equal(1.25f, BinaryPrimitives.ReadSingleLittleEndian(telegram.AsSpan(4)));

            // a value the address cannot carry becomes an issue, the telegram keeps the last good value
            store.Set("setpoint", 5_000_000_000L);
            await Until(() => worker.SignalIssues.Any(i => i.Signal == "setpoint" && i.Kind == SignalIssue.ValueMismatch), "the value issue");
            // A telegram taken after the issue appeared still holds the last accepted value.
            telegram = await Receive(peer, t => t.Length == 9, "the next telegram");
            Assert.Equal(42, BinaryPrimitives.ReadInt32LittleEndian(telegram));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// A separate socket holds the worker's port first, so the first bind fails and the worker
    /// reports Error until the port is released.
    /// </summary>
    [Fact]
    public async Task Raw_BadAddressesBecomeSignalIssues_AndABusyPortIsRetriedWithBackOff()
    {
        using var peer = Peer();
        var blocker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        blocker.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var localPort = ((IPEndPoint)blocker.LocalEndPoint!).Port;
        // Each bad signal fails in a different way: a non-numeric offset, a list/sub form that raw
        // framing rejects, a type raw framing does not know, BOOL bytes declared as Outfloat, and
        // an INT at 2 that overlaps good at 0..3.
        var (worker, store) = Create(Interface(localPort, Port(peer), "",
            string.Join(",",
                Signal("good", "0:INT"),
                Signal("garbled", "zero:INT"),
                Signal("bit", "3/1"),
                Signal("unknownType", "4:WORD"),
                Signal("wrongKind", "8:BOOL", "Outfloat"),
                Signal("overlap", "2:INT"))));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.LastError?.Contains("already served by another instance") == true, "the bind failure");
            Assert.Equal(WorkerStatus.Error, worker.Status);

            // Once the port is free again, the worker's next bind attempt succeeds.
            blocker.Dispose(); // the port is free again: the next attempt (after the back-off) binds
            await Until(() => worker.Status == WorkerStatus.Connected, "the reconnect", 8);

            // ToDictionary throws on duplicate keys, so this also checks that each signal has at
            // most one issue.
            var issues = worker.SignalIssues.ToDictionary(i => i.Signal, i => i.Kind);
            Assert.Equal(SignalIssue.NotMapped, issues["garbled"]);
            Assert.Equal(SignalIssue.NotMapped, issues["bit"]);
            Assert.Equal(SignalIssue.NotMapped, issues["unknownType"]);
            Assert.Equal(SignalIssue.TypeMismatch, issues["wrongKind"]);
            Assert.Equal(SignalIssue.OverlappingAddress, issues["overlap"]);
            Assert.False(issues.ContainsKey("good"));
            Assert.True(store.IsRegistered("garbled")); // still in the store, just not mapped
        }
        finally
        {
            // Disposing the blocker again covers the case where an assertion failed before the
            // earlier Dispose; disposing twice has no effect.
            blocker.Dispose();
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// The receive list packs its items as the existing comment describes. Variable 0 holds pad,
    /// count and speed in 206 bytes, and variable 1 holds the 81-byte STRING.
    /// </summary>
    [Fact]
    public async Task Nvl_SegmentedReceiveList_ReassemblesIntoTheStore_MismatchesAndChecksumsBecomeIssues()
    {
        using var peer = Peer();
        var localPort = FreePort();
        // items 200 + 2 + 4 fill variable 0 (206 bytes); the STRING(80) item would pass 256 bytes: variable 1
        var (worker, store) = Create(Interface(localPort, Port(peer), """
            , "framing": "CodesysNvl", "nvlLists": [ { "name": "fromPlc", "listId": 1, "direction": "Receive",
              "itemSizes": [200, 2, 4, 81], "totalBytes": 287, "timeoutMs": 0 } ]
            """,
            string.Join(",", Signal("pad", "1/0:BYTE"), Signal("count", "1/200:INT"), Signal("speed", "1/202:REAL"),
                Signal("label", "1/206:STRING"))));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the bind");
            Assert.Empty(worker.SignalIssues);
            // A STRING address with no signal type takes ReceiveText as its store type.
            Assert.Equal("ReceiveText", store.GetType("label"));

            var to = new IPEndPoint(IPAddress.Loopback, localPort);
            var part0 = new byte[206];
            part0[0] = 7;
            BinaryPrimitives.WriteInt16LittleEndian(part0.AsSpan(200), -300);
            BinaryPrimitives.WriteSingleLittleEndian(part0.AsSpan(202), 0.5f);
            // 81 bytes matches the size of a STRING(80) item. The text is followed by zero bytes.
            var part1 = new byte[81];
            Encoding.UTF8.GetBytes("Zelle 3").CopyTo(part1, 0);

            // variable 1 alone is half a set: nothing reaches the store
            await peer.SendAsync(Telegram(1, 1, 1, 5, part1), to);
            // The Received counter shows that the segment was taken in, while the store still
            // holds count's initial 0.
            await Until(() => (long)Details(worker)["Lists"]![0]!["Received"]! == 1, "the first segment");
            Assert.Equal(0, store.Get("count"));

            // Variable 0 with the same counter 5 completes the set, so all four signals are
            // written at once.
            await peer.SendAsync(Telegram(1, 0, 3, 5, part0), to);
            await Until(() => "Zelle 3".Equals(store.Get("label")), "the complete set");
            Assert.Equal(-300, store.Get("count"));
            Assert.Equal(0.5f, store.Get("speed"));
            Assert.Equal(7, store.Get("pad"));
            var list = Details(worker)["Lists"]![0]!;
            // Two segments made one complete image, and LastCounter is the counter both segments
            // carried.
            Assert.Equal(2, (int)list["Segments"]!);
            Assert.Equal(1L, (long)list["CompleteImages"]!);
            Assert.Equal(5, (int)list["LastCounter"]!);

            // a variable with another item count than the negotiated layout is a layout mismatch
            await peer.SendAsync(Telegram(1, 0, 2, 6, part0), to);
            // Each of the four signals of the list gets the same LayoutMismatch issue.
            await Until(() => worker.SignalIssues.Count(i => i.Kind == SignalValues.LayoutMismatch) == 4, "the layout issue");
            Assert.Contains("expected 3 item(s) / 206 byte(s), got 2 item(s) / 206 byte(s)", worker.SignalIssues[0].Message);

            // a complete set without mismatch clears it; a checksum flag is reported (not verified)
            // (the set the mismatch fell into still counts as mismatched; the next clean set clears it)
            for (var counter = 7; counter <= 8; counter++)
            {
                // Flag value 2 is set on variable 0 only. The two counters make two complete sets,
                // because the one holding the mismatch still counts as mismatched.
                await peer.SendAsync(Telegram(1, 0, 3, counter, part0, flags: 2), to);
                await peer.SendAsync(Telegram(1, 1, 1, counter, part1), to);
            }
            // After the clean set, each of the four signals carries only the checksum notice.
            await Until(() => worker.SignalIssues.All(i => i.Kind == SignalValues.ChecksumPresent) && worker.SignalIssues.Count == 4, "the checksum notice");

            // datagrams that are no NVL telegram are counted, never stored
            await peer.SendAsync(new byte[] { 1, 2, 3 }, to);
            // InvalidDatagrams is 1 because this is the only malformed datagram the test sends.
            await Until(() => (long)Details(worker)["InvalidDatagrams"]! == 1, "the invalid datagram");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Send list packing: 2 + 4 + 81 = 87 bytes make variable 0 with three items. Adding the
    /// 200-byte item would pass 256, so it becomes variable 1 on its own.
    /// </summary>
    [Fact]
    public async Task Nvl_SendList_CarriesStoreWrites_WithOneCounterPerTelegram()
    {
        using var peer = Peer();
        var (worker, store) = Create(Interface(FreePort(), Port(peer), """
            , "framing": "CodesysNvl", "nvlLists": [ { "name": "toPlc", "listId": 2, "direction": "Send",
              "itemSizes": [2, 4, 81, 200], "totalBytes": 287, "intervalMs": 20 } ]
            """,
            string.Join(",", Signal("setpoint", "2/0:INT", "SendInt"), Signal("speedSet", "2/2:REAL", "SendReal"),
                Signal("message", "2/6:STRING", "SendText")),
            """, "allowWebToPlc": true"""));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the bind");
            Assert.Empty(worker.SignalIssues);

            // Setpoint INT (2 bytes at 20), speedSet REAL at 22 and the text at 26 all lie inside
            // variable 0's data, which starts after the 20-byte header.
            store.Set("setpoint", -2);
            store.Set("speedSet", 3.5f);
            store.Set("message", "Grüße");
            // the three writes reach the image one by one: wait for the telegram that carries all of them
            var first = await Receive(peer, t => t.Length == 20 + 87 && BinaryPrimitives.ReadInt16LittleEndian(t.AsSpan(20)) == -2
                && BinaryPrimitives.ReadSingleLittleEndian(t.AsSpan(22)) == 3.5f && t[26] == (byte)'G', "the written variable 0");
            Assert.Equal(new byte[] { 0, 0x2D, 0x53, 0x33 }, first[..4]);
            Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(8)));   // list
            Assert.Equal(0, BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(10)));  // variable
            Assert.Equal(3, BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(12)));  // items
            // 87 data bytes plus the 20-byte header gives 107.
            Assert.Equal(107, BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(14))); // length with header
            Assert.Equal(3.5f, BinaryPrimitives.ReadSingleLittleEndian(first.AsSpan(22)));
            Assert.Equal("Grüße", Encoding.UTF8.GetString(first, 26, Encoding.UTF8.GetByteCount("Grüße")));
            var counter = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(16));

            // variable 1 of the same telegram carries the same counter; the next telegram counts on
            var second = await Receive(peer, t => BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(10)) == 1, "variable 1");
            // Variable 1 is 200 data bytes plus the 20-byte header.
            Assert.Equal(220, second.Length);
            Assert.Equal(counter, BinaryPrimitives.ReadUInt16LittleEndian(second.AsSpan(16)));
            var next = await Receive(peer, t => BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(10)) == 0, "the next telegram");
            // The next variable 0 has the counter one higher, cast to ushort so 65535 wraps to 0.
            Assert.Equal((ushort)(counter + 1), BinaryPrimitives.ReadUInt16LittleEndian(next.AsSpan(16)));

            // out of range for INT: an issue, the image keeps -2
            store.Set("setpoint", 40000);
            await Until(() => worker.SignalIssues.Any(i => i.Signal == "setpoint"), "the range issue");
            next = await Receive(peer, t => BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(10)) == 0, "a later telegram");
            Assert.Equal(-2, BinaryPrimitives.ReadInt16LittleEndian(next.AsSpan(20)));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// One receive list with a single DINT and a 300 ms timeout. A telegram for an unknown list and
    /// silence both drive the interface to Stale.
    /// </summary>
    [Fact]
    public async Task Nvl_ForeignListAndSilence_MakeTheInterfaceStale_ATelegramRefreshesTheList()
    {
        using var peer = Peer();
        var localPort = FreePort();
        var (worker, store) = Create(Interface(localPort, Port(peer), """
            , "framing": "CodesysNvl", "nvlLists": [ { "name": "fromPlc", "listId": 1, "direction": "Receive",
              "itemSizes": [4], "totalBytes": 4, "timeoutMs": 300 } ]
            """,
            Signal("total", "1/0:DINT")));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.Status == WorkerStatus.Connected, "the bind");

            // a telegram of a list this interface does not know: named in the stale summary and the status
            var to = new IPEndPoint(IPAddress.Loopback, localPort);
            // List 99 is not configured, so this telegram is recorded under ForeignLists and not
            // stored.
            await peer.SendAsync(Telegram(99, 0, 1, 1, new byte[4]), to);
            await Until(() => worker.Status == WorkerStatus.Stale, "the stale summary");
            // The summary names both the configured list that has not received yet and the unknown
            // list.
            Assert.Equal("Received UDP I/O stale: list 1 (“fromPlc”): nothing received, list 99 is not configured here", worker.LastError);
            var foreign = Details(worker)["ForeignLists"]![0]!;
            Assert.Equal(99, (int)foreign["ListId"]!);
            Assert.Equal(1L, (long)foreign["Telegrams"]!);
            // With no telegram for list 1 within 300 ms, the list itself is marked stale.
            await Until(() => (bool)Details(worker)["Lists"]![0]!["Stale"]!, "the list timeout");

            var data = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(data, 123456789);
            // A valid telegram for list 1 stores the DINT and resets the list's stale flag.
            await peer.SendAsync(Telegram(1, 0, 1, 1, data), to);
            await Until(() => 123456789.Equals(store.Get("total")), "the received list");
            Assert.False((bool)Details(worker)["Lists"]![0]!["Stale"]!);

            // silence past the timeout makes the list stale again
            await Until(() => (bool)Details(worker)["Lists"]![0]!["Stale"]!, "the timeout");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Nvl_InvalidListConfiguration_IsAConfigurationError_NotRetried()
    {
        // The item sizes add up to 8 but totalBytes says 4. The check only asserts the Error
        // status and the message text.
        var (worker, _) = Create(Interface(FreePort(), FreePort(), """
            , "framing": "CodesysNvl", "nvlLists": [ { "name": "x", "listId": 1, "direction": "Receive", "itemSizes": [4, 4], "totalBytes": 4 } ]
            """, Signal("v", "1/0:DINT")));
        try
        {
            await worker.StartAsync(CancellationToken.None);
            await Until(() => worker.LastError?.Contains("item sizes sum to 8") == true, "the configuration error");
            Assert.Equal(WorkerStatus.Error, worker.Status);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Discovery_ReadsTheSymbolTable_SendAndReceiveLaidOutInOrder()
    {
        // A unique temp file keeps parallel test runs from sharing the table. It is deleted in
        // finally.
        var path = Path.Combine(Path.GetTempPath(), "udp-symbols-" + Guid.NewGuid().ToString("N") + ".cs");
        // Header row, then two send rows, then receive rows that include an unknown type (WORD)
        // and a repeated name (Count).
        File.WriteAllLines(path, [
            "symbol;type;mode",
            "Start;BOOL;S",
            "Speed;REAL;S",
            "Count;INT;R",
            "Ready;BOOL;R",
            "Flags;WORD;R",
            "Count;INT;R",
        ]);
        try
        {
            var (worker, _) = Create(Interface(FreePort(), FreePort(),
                $$""", "symbolTable": {{JsonConvert.ToString(path)}}, "splitChar": ";" """, ""));
            // Discovery runs without StartAsync, reading only the symbol table.
            var found = await worker.DiscoverAsync(CancellationToken.None);

            Assert.Equal(["Start", "Speed", "Count", "Ready"], found.Select(s => s.Name));
            // Send and receive are each laid out from offset 0. Send: BOOL at 0, REAL at 1.
            // Receive: INT at 0 takes four bytes, so Ready lands at 4. The WORD row and the second
            // Count are skipped.
            Assert.Equal(["0:BOOL", "1:REAL", "0:INT", "4:BOOL"], found.Select(s => s.ProtocolAddress));
            Assert.Equal(["Send", "Send", "Receive", "Receive"], found.Select(s => s.Direction));
            Assert.Equal(["BOOL", "REAL", "DINT", "BOOL"], found.Select(s => s.DataType));

            var table = UdpSymbolTable.ParseFile(path, ";");
            // The send side is the BOOL byte plus the 4 REAL bytes, 5 in total.
            Assert.Equal(5, table.SendBytes);
            Assert.Equal(2, table.Errors.Count); // WORD is unknown, Count is defined twice
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RawAddressParserAndCodec_Rules()
    {
        // Whitespace around the parts is trimmed and the type is upper-cased. End is 12 plus the 4
        // REAL bytes, 16.
        Assert.True(UdpAddressParser.TryParse(" 12 : real ", out var real, out _));
        Assert.Equal("12:REAL", real.Normalized);
        Assert.Equal(16, real.End);
        Assert.False(UdpAddressParser.TryParse("65505:INT", out _, out var tooFar));
        Assert.Contains("65507", tooFar);
        Assert.False(UdpAddressParser.TryParse("", out _, out _));

        // the signal type wins when it carries a direction (Send included), else the address kind
        Assert.Equal("REAL", UdpAddressParser.EffectiveWireType(real, ""));
        Assert.Equal("SendReal", UdpAddressParser.EffectiveWireType(real, "SendReal"));
        Assert.True(UdpAddressParser.KindMatches(real, "REAL"));
        // REAL matches both its own name and the Infloat signal type, but not an integer signal
        // type.
        Assert.True(UdpAddressParser.KindMatches(real, "Infloat"));
        Assert.False(UdpAddressParser.KindMatches(real, "Inint"));
        Assert.True(UdpAddressParser.IsSend("SendBool"));
        Assert.False(UdpAddressParser.IsSend("Outbool"));

        var image = new byte[4];
        // 12.6 is rounded to 13, not truncated to 12.
        Assert.True(UdpCodec.TryCoerce(12.6, new UdpAddress(0, UdpValueType.Int), out var rounded, out _));
        Assert.Equal(13, rounded);
        UdpCodec.Write(image, new UdpAddress(0, UdpValueType.Int), rounded, littleEndian: false);
        // With littleEndian false the 4-byte INT is written most significant byte first.
        Assert.Equal(new byte[] { 0, 0, 0, 13 }, image);
        Assert.Equal(13, UdpCodec.Read(image, new UdpAddress(0, UdpValueType.Int), littleEndian: false));
        // NaN fails coercion for REAL and the message contains "finite"; a non-numeric string also
        // fails for INT.
        Assert.False(UdpCodec.TryCoerce(float.NaN, new UdpAddress(0, UdpValueType.Real), out _, out var nan));
        Assert.Contains("finite", nan);
        Assert.False(UdpCodec.TryCoerce("abc", new UdpAddress(0, UdpValueType.Int), out _, out _));
    }

    [Fact]
    public void NvlAddressParserSegmenterAndCodec_Rules()
    {
        // An NVL address is list/offset:type. A lower-case type is normalized to upper case.
        Assert.True(NvlAddressParser.TryParse("101/2:bool", out var flag, out _));
        Assert.Equal("101/2:BOOL", flag.Normalized);
        Assert.True(NvlAddressParser.TryParse("7/0:STRING", out var text, out _));
        // STRING without a capacity becomes STRING(80) and takes 81 bytes.
        Assert.Equal("7/0:STRING(80)", text.Normalized);
        Assert.Equal(81, text.Size);
        Assert.True(NvlAddressParser.TryParse("7/0:WSTRING(10)", out var wide, out _));
        // WSTRING(10) takes 22 bytes, which equals two bytes for each of 10 + 1 characters.
        Assert.Equal(22, wide.Size);
        Assert.False(NvlAddressParser.TryParse("7/0:INT(4)", out _, out _));   // fixed type with a capacity
        Assert.False(NvlAddressParser.TryParse("7/0:BYTES(4)", out _, out _)); // no codec for it
        Assert.False(NvlAddressParser.TryParse("7/0:FOO", out _, out var unknown));
        // Error texts are the shared constants from UdpInterfaceConfig, so the test compares the
        // messages exactly.
        Assert.Equal(UdpInterfaceConfig.AddressShapeHint, unknown);
        Assert.False(NvlAddressParser.TryParse("0:INT", out _, out var noList));
        Assert.Equal(UdpInterfaceConfig.ExpectedAddressFormat, noList);

        // A null signal type gives ReceiveText for a STRING address.
        Assert.Equal("ReceiveText", NvlAddressParser.EffectiveWireType(text, null));
        Assert.True(NvlAddressParser.KindMatches(text, "ReceiveText"));
        Assert.True(NvlAddressParser.KindMatches(flag, "SendBool"));
        Assert.False(NvlAddressParser.KindMatches(flag, "SendInt"));

        // packing: greedy up to 256 bytes per variable, or one item per variable
        var packed = NvlSegmenter.Pack([100, 100, 100, 4], pack: true);
        // The first two 100-byte items give 200. A third would make 300, past 256, so it starts a
        // new variable with the last item: 100 + 4 = 104 bytes and two items.
        Assert.Equal([(0, 200, 2), (200, 104, 2)], packed.Select(s => (s.Offset, s.Length, (int)s.Items)));
        // Without packing, each item gets its own variable, so four items make four variables.
        Assert.Equal(4, NvlSegmenter.Pack([1, 1, 1, 1], pack: false).Count);

        var image = new byte[12];
        var udint = new NvlAddress(1, 0, CN.UDINT);
        BinaryPrimitives.WriteUInt32LittleEndian(image, 3_000_000_000);
        // Three billion is above Int32.MaxValue (2147483647), so the read reports failure and no
        // value is returned.
        Assert.False(NvlTypes.TryRead(image, udint, NvlStringEncoding.Utf8, out _)); // past Int32: withheld
        // -1 is below USINT's range, and the message gives the range.
        Assert.False(NvlTypes.TryCoerce(-1, new NvlAddress(1, 0, CN.USINT), out _, out var range));
        Assert.Contains("[0..255]", range);
        // A STRING of capacity 4 at offset 4 in the 12-byte image.
        var str4 = new NvlAddress(1, 4, CN.STRING, 4);
        NvlTypes.Write(image, str4, "Grüße", NvlStringEncoding.Utf8); // "Grü" is 4 bytes: the codepoint after it is not split
        Assert.True(NvlTypes.TryRead(image, str4, NvlStringEncoding.Utf8, out var cut));
        Assert.Equal("Grü", cut);
        // In Latin1 each of these characters takes one byte, so four characters fit where UTF-8
        // held only three.
        NvlTypes.Write(image, str4, "Grüße", NvlStringEncoding.Latin1);
        Assert.True(NvlTypes.TryRead(image, str4, NvlStringEncoding.Latin1, out var latin));
        Assert.Equal("Grüß", latin);
    }
}
