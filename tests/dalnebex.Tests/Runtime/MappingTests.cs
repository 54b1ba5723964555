/*
 * Tests signal-to-signal mappings end to end, then tests the conversion rules behind them
 * directly. In the end-to-end tests a Rig starts the composed host, builds a separate SignalStore
 * with the test's signals, and runs a SignalMappingService on the host's ConfigStore. Mappings are
 * PUT over HTTP, and the test waits until the service reports the expected active count. It then
 * sets source values in the rig's store and polls the targets. The rule tests call
 * SignalMappingConversion and SignalConversion directly and compare exact results and error
 * messages.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing.WriteSeats;
using dalnebex.Conversion;
using dalnebex.Tests.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>Job 8: signal-to-signal mappings with conversions. Mappings are PUT through the composed host; the host's
/// store admits no signal without a licence, so the values run through a SignalMappingService built as Program builds it
/// on the host's ConfigStore, over a store with a signal limit (behind the licence check).</summary>
[Collection(GatewayCollection.Name)]
public class MappingTests
{
    /// <summary>
    /// Every request body in these tests goes through this helper as UTF-8 with the
    /// application/json media type.
    /// </summary>
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Holds the host, the test's own store and the mapping service for one test, and is released
    /// with await using so the service stops even when an assertion fails.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        public required GatewayHost Host { get; init; }
        public required SignalStore Store { get; init; }
        public required SignalMappingService Service { get; init; }

        /// <summary>
        /// Each tuple is registered as an initialized signal, and the test fails at once if any is
        /// not admitted. A null seats argument passes no WriteSeatRegistry to the service.
        /// </summary>
        public static async Task<Rig> StartAsync(WriteSeatRegistry? seats = null, params (string Name, string Type, object Value)[] signals)
        {
            var host = await GatewayHost.StartAsync();
            var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 1000);
            foreach (var (name, type, value) in signals) Assert.True(store.Register(name, type, value, initialized: true).IsAdmitted);
            // The service reads mappings from the host's ConfigStore, so a PUT to the host reaches
            // it, but it writes values into the rig's store.
            var service = new SignalMappingService(host.Service<ConfigStore>(), store, NullLogger<SignalMappingService>.Instance, seats);
            // The service is started before the rig is returned, so PutOkAsync can wait on its
            // ActiveMappingCount.
            await service.StartAsync(CancellationToken.None);
            return new Rig { Host = host, Store = store, Service = service };
        }

        public async Task<HttpResponseMessage> PutAsync(string json) => await Host.Client.PutAsync("/api/config/mappings", Json(json));

        /// <summary>
        /// A 200 answer alone does not show that the service has taken up the new mappings. The
        /// method therefore polls until exactly `active` mappings are running, and it puts the
        /// response body into the assertion message when the status is not OK.
        /// </summary>
        public async Task PutOkAsync(string json, int active)
        {
            var response = await PutAsync(json);
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            await Until(() => Service.ActiveMappingCount == active, active + " active mappings");
        }

        /// <summary>
        /// The service is stopped before the host it depends on is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Service.StopAsync(CancellationToken.None);
            await Host.DisposeAsync();
        }
    }

    [Fact]
    public async Task Job_MappingsPutThroughTheHost_CopyAndConvertSourcesIntoTargets()
    {
        // Seven signals: an int source with three int/bool/float targets plus an int mirror, and
        // two bool sources for the bit word.
        await using var rig = await Rig.StartAsync(null,
            ("press.count", "int", 0), ("press.ready", "bool", false), ("press.speed", "float", 0f), ("press.mirror", "int", 0),
            ("door.closed", "bool", false), ("door.locked", "bool", false), ("door.word", "int", 0));
        // Without a licence the host's own store admits no signal; its mapping service follows the PUT all the same.
        Assert.False(rig.Host.Service<SignalStore>().Register("press.count", "int", 0).IsAdmitted);

        // Five mappings: IntToBool true at 3 or more, Scale by 0.5 plus 1, a plain copy with no
        // mode, and two BitToWord mappings writing bits 0 and 3 of door.word.
        await rig.PutOkAsync("""
            [{"sourceSignal":"press.count","destSignal":"press.ready","mode":"IntToBool","condition":"GreaterOrEqual","compareValue":3},
             {"sourceSignal":"press.count","destSignal":"press.speed","mode":"Scale","factor":0.5,"offset":1},
             {"sourceSignal":"press.count","destSignal":"press.mirror"},
             {"sourceSignal":"door.closed","destSignal":"door.word","mode":"BitToWord","bit":0},
             {"sourceSignal":"door.locked","destSignal":"door.word","mode":"BitToWord","bit":3}]
            """, active: 5);
        // The host's own mapping service also runs all five mappings, although its store holds
        // none of the signals.
        Assert.Equal(5, rig.Host.Service<SignalMappingService>().ActiveMappingCount);
        // The stored configuration is read back over HTTP: it holds five entries and keeps the
        // mode names as text.
        var stored = await rig.Host.Client.GetStringAsync("/api/config/mappings");
        Assert.Equal(5, JsonDocument.Parse(stored).RootElement.GetArrayLength());
        Assert.Contains("IntToBool", stored);

        // Worked case with count 4: the mirror becomes 4, ready becomes true because 4 ≥ 3, and
        // speed becomes 4 × 0.5 + 1 = 3. Only the mirror is waited for; the other two targets are
        // read right after it.
        rig.Store.Set("press.count", 4);
        await Until(() => rig.Store.Get("press.mirror") is 4, "copy");
        Assert.Equal(true, rig.Store.Get("press.ready"));
        Assert.Equal(3f, rig.Store.Get("press.speed"));
        // With count 2, ready becomes false because 2 < 3, and speed becomes 2 × 0.5 + 1 = 2.
        rig.Store.Set("press.count", 2);
        await Until(() => rig.Store.Get("press.ready") is false, "IntToBool below 3");
        Assert.Equal(2f, rig.Store.Get("press.speed"));

        // Bit 3 alone gives 8, and adding bit 0 gives 8 + 1 = 9. This shows each BitToWord mapping
        // sets its own bit without clearing the other.
        rig.Store.Set("door.locked", true);
        await Until(() => rig.Store.Get("door.word") is 8, "bit 3");
        rig.Store.Set("door.closed", true);
        await Until(() => rig.Store.Get("door.word") is 9, "bits 0 and 3");

        // Removing the word's mappings zeroes the word they wrote; the other mappings keep running.
        await rig.PutOkAsync("""[{"sourceSignal":"press.count","destSignal":"press.mirror"}]""", active: 1);
        Assert.Equal(0, rig.Store.Get("door.word"));
        rig.Store.Set("press.count", 7);
        await Until(() => rig.Store.Get("press.mirror") is 7, "copy after the change");
        // Ready keeps its last value, false, even though 7 ≥ 3, because its IntToBool mapping was
        // removed by the second PUT.
        Assert.Equal(false, rig.Store.Get("press.ready"));
    }

    [Fact]
    public async Task Put_RefusesBadBitAndIncoherentWords_AndLeavesTheMappingsAsTheyWere()
    {
        // No signals are registered here, yet a mapping between unknown names a and b is still
        // saved and counted as active.
        await using var rig = await Rig.StartAsync();
        await rig.PutOkAsync("""[{"sourceSignal":"a","destSignal":"b"}]""", active: 1);

        // Bit 9 cannot exist in a Byte word, so the PUT is answered 400 with the validation-failed
        // marker and the bit-range message.
        var badBit = await rig.PutAsync("""[{"sourceSignal":"a","destSignal":"w","mode":"BitFromWord","bit":9,"width":"Byte"}]""");
        Assert.Equal(HttpStatusCode.BadRequest, badBit.StatusCode);
        var body = await badBit.Content.ReadAsStringAsync();
        Assert.Contains("validation-failed", body);
        Assert.Contains("bit 9 does not fit Byte, which holds bits 0 to 7.", body);

        // The one body breaks two rules at once: two BitToWord mappings set bit 1 of w, and a copy
        // mapping also targets w. The 400 answer names both errors.
        var mixed = await rig.PutAsync("""
            [{"sourceSignal":"a","destSignal":"w","mode":"BitToWord","bit":1},
             {"sourceSignal":"c","destSignal":"w","mode":"BitToWord","bit":1},
             {"sourceSignal":"d","destSignal":"w"}]
            """);
        Assert.Equal(HttpStatusCode.BadRequest, mixed.StatusCode);
        body = await mixed.Content.ReadAsStringAsync();
        Assert.Contains("Bit 1 of 'w' is set by more than one mapping", body);
        Assert.Contains("a bit word takes BitToWord mappings only", body);
        // Both refused PUTs leave the configuration holding only the single mapping from the first
        // PUT.
        Assert.Single(rig.Host.Service<ConfigStore>().Config.Mappings);
    }

    /// <summary>ISeatLeaseSource that never grants a seat.</summary>
    private sealed class NoSeats : ISeatLeaseSource
    {
        /// <summary>
        /// Acquiring always reports a seat that was not granted, so a registry built on this source
        /// never gets a seat.
        /// </summary>
        public ValueTask<SeatAcquireResult> AcquireAsync(string holderKey, CancellationToken cancellationToken = default) => ValueTask.FromResult(new SeatAcquireResult(false, null, []));
        public ValueTask<bool> HeartbeatAsync(SeatLease lease, CancellationToken cancellationToken = default) => ValueTask.FromResult(false);
        public ValueTask ReleaseAsync(SeatLease lease, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
        public ValueTask<SeatTransferResult> TransferAsync(SeatLease from, string toHolderKey, CancellationToken cancellationToken = default) => ValueTask.FromResult(new SeatTransferResult(false, null, []));
        public SeatPoolInfo Info() => new(0, 0, [], "");
    }

    [Fact]
    public async Task Service_WritesPlcTypedTargetsOnlyWithAWriteSeat_AndRefusesKindsTheModeDoesNotTake()
    {
        // The registry starts with no active seat and can never get one from NoSeats.
        using var seats = new WriteSeatRegistry(new NoSeats());
        Assert.False(seats.HasActiveSeat());
        // plc.target has a PLC input type, while local.target is a plain int with the same source.
        await using var rig = await Rig.StartAsync(seats,
            ("src", "int", 0), ("plc.target", "PLCInputInt", 0), ("local.target", "int", 0), ("flag", "bool", false), ("real", "float", 0f));
        await rig.PutOkAsync("""
            [{"sourceSignal":"src","destSignal":"plc.target"},
             {"sourceSignal":"src","destSignal":"local.target"},
             {"sourceSignal":"real","destSignal":"flag","mode":"BitFromWord","bit":0}]
            """, active: 3);

        // Once the local target shows 5, the PLC-typed target is checked and still holds 0,
        // because no write seat is held.
        rig.Store.Set("src", 5);
        await Until(() => rig.Store.Get("local.target") is 5, "local target");
        Assert.Equal(0, rig.Store.Get("plc.target"));
        // A Real source with BitFromWord is saved and counted active, but flag stays false. The
        // check is made right after the Set, without waiting.
        rig.Store.Set("real", 1.0f);
        Assert.Equal(false, rig.Store.Get("flag"));
    }

    // ---- the conversion rules the service and the save check rest on ----

    private static SignalMapping Map(SignalConnectorMode? mode, string src = "s", string dst = "d", int? bit = null, WordWidth? width = null)
        => new() { SourceSignal = src, DestSignal = dst, Mode = mode, Bit = bit, Width = width };

    [Fact]
    public void Rules_ModesTakeTheirKindPairs_AndModeErrorsNameTheProblem()
    {
        // Copy accepts Int → Real but not Real → Int. IntToBool works only from Int to Bool.
        // BitToWord takes Bool → Int. Scale takes Real → Int but not Bool → Real.
        Assert.True(SignalMappingConversion.Accepts(SignalConnectorMode.Copy, ValueKind.Int, ValueKind.Real));
        Assert.False(SignalMappingConversion.Accepts(SignalConnectorMode.Copy, ValueKind.Real, ValueKind.Int));
        Assert.True(SignalMappingConversion.Accepts(SignalConnectorMode.IntToBool, ValueKind.Int, ValueKind.Bool));
        Assert.False(SignalMappingConversion.Accepts(SignalConnectorMode.IntToBool, ValueKind.Bool, ValueKind.Int));
        Assert.True(SignalMappingConversion.Accepts(SignalConnectorMode.BitToWord, ValueKind.Bool, ValueKind.Int));
        Assert.True(SignalMappingConversion.Accepts(SignalConnectorMode.Scale, ValueKind.Real, ValueKind.Int));
        Assert.False(SignalMappingConversion.Accepts(SignalConnectorMode.Scale, ValueKind.Bool, ValueKind.Real));

        // KindOf maps PLC-typed and plain type names to a ValueKind, and gives null for a type it
        // has no kind for, such as "string".
        Assert.Equal(ValueKind.Real, SignalMappingConversion.KindOf("PLCOutputFloat"));
        Assert.Equal(ValueKind.Bool, SignalMappingConversion.KindOf("bool"));
        Assert.Null(SignalMappingConversion.KindOf("string"));

        // ModeErrors returns one message per problem, and each message starts with the mapping's
        // source, target and mode.
        Assert.Empty(SignalMappingConversion.ModeErrors(Map(SignalConnectorMode.Scale), "int", "float"));
        Assert.Equal("Mapping 's' → 'd' (BoolToInt): the signals give Real → Int but BoolToInt accepts only Bool → Int.",
            Assert.Single(SignalMappingConversion.ModeErrors(Map(SignalConnectorMode.BoolToInt), "float", "int")));
        // The width is unset here and the message names Word with bits 0 to 15, so bit 16 is out
        // of range. With null type names only this bit error is reported.
        Assert.Equal("Mapping 's' → 'd' (BitToWord): bit 16 does not fit Word, which holds bits 0 to 15.",
            Assert.Single(SignalMappingConversion.ModeErrors(Map(SignalConnectorMode.BitToWord, bit: 16), null!, null!)));
        // An unknown type name gives a single error, because the kinds cannot be compared.
        Assert.EndsWith("a signal has an unknown value type, so the conversion cannot be checked.",
            Assert.Single(SignalMappingConversion.ModeErrors(Map(SignalConnectorMode.Copy), "string", "int")));
    }

    [Fact]
    public void Rules_BitWordsTakeOnlyBitToWord_OneMappingPerBit_OneBitPerSource()
    {
        // This list is valid: different sources feed different bits of w, and the copy targets
        // another signal, x.
        Assert.Empty(SignalMappingConversion.BitWordErrors([Map(SignalConnectorMode.BitToWord, "a", "w", 0), Map(SignalConnectorMode.BitToWord, "b", "w", 1), Map(null, "a", "x")]));
        Assert.Equal("Signal 'w' is built from bits, but mapping 'c' (none) is not BitToWord; a bit word takes BitToWord mappings only.",
            Assert.Single(SignalMappingConversion.BitWordErrors([Map(SignalConnectorMode.BitToWord, "a", "w", 0), Map(null, "c", "w")])));
        Assert.Equal("Bit 2 of 'w' is set by more than one mapping: 'a', 'b'.",
            Assert.Single(SignalMappingConversion.BitWordErrors([Map(SignalConnectorMode.BitToWord, "a", "w", 2), Map(SignalConnectorMode.BitToWord, "b", "w", 2)])));
        Assert.Equal("Signal 'a' feeds 2 bits of 'w'; a source may feed one bit only.",
            Assert.Single(SignalMappingConversion.BitWordErrors([Map(SignalConnectorMode.BitToWord, "a", "w", 0), Map(SignalConnectorMode.BitToWord, "a", "w", 1)])));
        // A target counts as a bit word only when all of its mappings are BitToWord; one copy
        // mapping into w makes it false.
        Assert.True(SignalMappingConversion.IsBitWord([Map(SignalConnectorMode.BitToWord, "a", "w", 0)], "w"));
        Assert.False(SignalMappingConversion.IsBitWord([Map(SignalConnectorMode.BitToWord, "a", "w", 0), Map(null, "b", "w")], "w"));
    }

    /// <summary>
    /// The lambda receives the default options and returns the options to use. Conversion must
    /// succeed, or the test fails here.
    /// </summary>
    private static SignalValue Convert(SignalValue value, ValueKind target, Func<ConversionOptions, ConversionOptions> set)
    {
        Assert.True(SignalConversion.TryConvert(value, target, set(ConversionOptions.Defaults), out var result));
        return result;
    }

    [Fact]
    public void Rules_ConversionOfOneValuePerMode()
    {
        // Worked values: 7 copies to 7.0. With IntToBool defaults, 7 gives true. Equals 6 gives
        // false. GreaterOrEqual 7 is true and Invert turns it to false. BoolToInt gives TrueValue
        // 5 for true and FalseValue −1 for false. Bit 2 of 4 (binary 100) is set.
        var seven = SignalValue.FromInt(7);
        Assert.Equal(7.0, Convert(seven, ValueKind.Real, o => o).Real);
        Assert.True(Convert(seven, ValueKind.Bool, o => { o.Mode = SignalConnectorMode.IntToBool; return o; }).Bool);
        Assert.False(Convert(seven, ValueKind.Bool, o => { o.Mode = SignalConnectorMode.IntToBool; o.Condition = IntCondition.Equals; o.CompareValue = 6; return o; }).Bool);
        Assert.False(Convert(seven, ValueKind.Bool, o => { o.Mode = SignalConnectorMode.IntToBool; o.Condition = IntCondition.GreaterOrEqual; o.CompareValue = 7; o.Invert = true; return o; }).Bool);
        Assert.Equal(5, Convert(SignalValue.FromBool(true), ValueKind.Int, o => { o.Mode = SignalConnectorMode.BoolToInt; o.TrueValue = 5; return o; }).Int);
        Assert.Equal(-1, Convert(SignalValue.FromBool(false), ValueKind.Int, o => { o.Mode = SignalConnectorMode.BoolToInt; o.FalseValue = -1; return o; }).Int);
        Assert.True(Convert(SignalValue.FromInt(4), ValueKind.Bool, o => { o.Mode = SignalConnectorMode.BitFromWord; o.Bit = 2; return o; }).Bool);
        // Bit 7 of a Byte is 0x80. Read as a signed byte it is −128; read unsigned it is 128.
        Assert.Equal(-128, Convert(SignalValue.FromBool(true), ValueKind.Int, o => { o.Mode = SignalConnectorMode.BitToWord; o.Bit = 7; o.Width = WordWidth.Byte; o.Signed = true; return o; }).Int);
        Assert.Equal(128, Convert(SignalValue.FromBool(true), ValueKind.Int, o => { o.Mode = SignalConnectorMode.BitToWord; o.Bit = 7; o.Width = WordWidth.Byte; return o; }).Int);
        // Scale gives 2.5 × 1.5 = 3.75, which the default rounding turns into 4 and Truncate turns
        // into 3.
        Assert.Equal(4, Convert(SignalValue.FromReal(2.5), ValueKind.Int, o => { o.Mode = SignalConnectorMode.Scale; o.Factor = 1.5; return o; }).Int);
        Assert.Equal(3, Convert(SignalValue.FromReal(2.5), ValueKind.Int, o => { o.Mode = SignalConnectorMode.Scale; o.Factor = 1.5; o.Rounding = RoundingMode.Truncate; return o; }).Int);

        // These conversions fail: bit 8 does not fit in a Byte, the product 7 × 1e10 is refused
        // for an Int target, and a Copy of 1.5 into an Int is refused under the default options.
        var opts = ConversionOptions.Defaults;
        opts.Mode = SignalConnectorMode.BitFromWord; opts.Bit = 8; opts.Width = WordWidth.Byte;
        Assert.False(SignalConversion.TryConvert(seven, ValueKind.Bool, opts, out _));
        opts = ConversionOptions.Defaults; opts.Mode = SignalConnectorMode.Scale; opts.Factor = 1e10;
        Assert.False(SignalConversion.TryConvert(seven, ValueKind.Int, opts, out _));
        Assert.False(SignalConversion.TryConvert(SignalValue.FromReal(1.5), ValueKind.Int, ConversionOptions.Defaults, out _));
        // Unset overrides resolve to the identity copy.
        Assert.Equal(SignalConnectorMode.Copy, new SignalMapping().ToConversionOptions().Mode);
        // An empty mapping also resolves to a scale factor of 1.0.
        Assert.Equal(1.0, new SignalMapping().ToConversionOptions().Factor);
    }
}
