/*
 * Tests address validation and signal renaming, partly through the composed host and partly by
 * calling AddressValidation directly. The rename tests start a host from a written config where
 * Level on plc1 feeds a mapping into Count on udp1. A preview returns a renameRevision, and
 * applying the rename requires that revision together with an operationId. The refusal test covers
 * bad names, missing operation data, a wrong revision, a name clash and a stale If-Match, and then
 * checks that nothing was renamed.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Runtime;

/// <summary>Address validation per interface type and the signal rename, through the composed host.</summary>
[Collection(GatewayCollection.Name)]
public class ValidationAndRenameTests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task ValidateSignal_AnswersThroughTheHost()
    {
        await using var host = await GatewayHost.StartAsync();
        // The address " x1f " is trimmed and upper-cased to X1F. With empty data and signal types,
        // the answer still gives ReadBool as the effective type.
        var response = await host.Client.PostAsync("/api/v1/validate-signal",
            Json("""{"interfaceType":"Mitsubishi MELSEC","protocolAddress":" x1f ","dataType":"","signalType":""}"""));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await ReadAsync(response);
        Assert.True(body.GetProperty("checked").GetBoolean());
        Assert.True(body.GetProperty("valid").GetBoolean());
        Assert.Equal("X1F", body.GetProperty("normalizedAddress").GetString());
        Assert.Equal("ReadBool", body.GetProperty("effectiveType").GetString());
    }

    /// <summary>Every interface type the validator names: a valid address (with its normalized form), an invalid one.</summary>
    [Fact]
    public void ValidateSignal_RulesPerInterfaceType()
    {
        // (type, address, dataType, signalType, valid, normalized or null)
        (string, string, string, string, bool, string?)[] cases =
        [
            ("Siemens S7", "DB1.DBW0", "INT", "", true, "DB1.DBW0"),
            ("Siemens S7", "DB1.XYZ", "INT", "", false, null),
            ("Modbus TCP", " HR0 ", "INT", "", true, "HR0"),
            ("Modbus TCP", "HRx1", "INT", "", false, null),
            ("Modbus TCP", "IR3", "INT", "WriteInput", false, null),            // input registers are read-only for a client
            ("Modbus TCP Server", "IR3", "INT", "WriteInput", true, "IR3"),
            ("Modbus TCP Server", "IR3", "INT", "", false, null),               // a server's input registers are written, not read
            ("KUKA KRC", "OUT3", "", "", true, "out3"),
            ("KUKA KRC", "foo", "", "", false, null),
            ("KUKA KRC", "in1", "", "PLCOutputBool", false, null),              // the address fixes the wire type
            ("KUKA KRC RSI", "axis1", "", "", true, "axis1"),
            ("KUKA KRC RSI", "zzz", "", "", false, null),
            ("Universal Robots", "do3", "", "", true, "do3"),
            ("Universal Robots", "axis9", "", "", false, null),
            ("Yaskawa", " var:r5 ", "", "PLCInputFloat", true, "var:R5"),
            ("Yaskawa", "robotstatus.", "", "", false, null),
            ("Staubli TX2", "io:valve", "", "PLCOutputBool", true, "io:valve"),
            ("Staubli TX2", "joint3", "", "", false, null),
            ("igus ReBeL", "Move_Joint", "", "", true, "Move_Joint"),
            ("igus ReBeL", "axis7", "", "", false, null),
            ("Mitsubishi MELSEC", "W1:REAL", "", "", true, "W1:REAL"),
            ("Mitsubishi MELSEC", "Q5", "", "", false, null),
            ("UDP", "0:int", "", "", true, "0:INT"),
            ("UDP", "1/200:INT", "", "", true, "1/200:INT"),                   // the NVL dialect
            ("UDP", "zero:INT", "", "", false, null),
            ("WebSocket", "in_a", "bool", "", true, "in_a"),
            ("WebSocket", "", "bool", "", false, null),
            ("RoboDK", "param:Gain", "", "", true, "param:Gain"),
            ("RoboDK", "zz", "", "", false, null),
            ("Wandelbots NOVA", "axis1", "", "", true, "axis1"),
            ("Wandelbots NOVA", "zz", "", "", false, null),
            ("MQTT", "plant/line1/temp", "float", "", true, "plant/line1/temp"),
            ("MQTT", "plant/#", "float", "", false, null),
            ("ROS", "/joint_states#position[0]", "float", "", true, "/joint_states#position[0]"),
            ("ROS", "/joint states#x", "float", "", false, null),
            ("Denso SPEL", " f13 ", "", "R int", true, "F13"),
            ("Denso SPEL", "zz9", "", "", false, null),
            ("Fanuc Roboguide", " AI12 ", "", "", true, "ai12"),
            ("Fanuc Roboguide", "zz1", "", "", false, null),
            ("WINMOD Y200", "bit 3.1", "", "", true, "Bit 3.1"),
            ("WINMOD Y200", "Word 8", "", "", false, null),
            ("PVI", "mod/Task_01:fb.x[2]", "", "", true, "mod/Task_01:fb.x[2]"),
            ("PVI", "a..b", "", "", false, null),
            ("DTrack", "body1", "", "", false, null),                           // generated signals only
            ("NatNet", "body1", "", "", false, null),
        ];
        // Failures are collected rather than asserted one by one, so a single run lists every
        // wrong case. Each case must be checked, and its validity must match. A valid case must
        // give exactly the expected normalized address, and an invalid one must give a non-empty
        // error. Normalization depends on the type: it may only trim, or it may also change letter
        // case.
        var failures = new List<string>();
        foreach (var (type, address, dataType, signalType, valid, normalized) in cases)
        {
            var r = AddressValidation.Validate(type, address, dataType, signalType);
            var ok = r.Checked && r.Valid == valid && (valid ? r.NormalizedAddress == normalized : !string.IsNullOrEmpty(r.Error));
            if (!ok) failures.Add($"{type} '{address}': checked={r.Checked} valid={r.Valid} normalized={r.NormalizedAddress} error={r.Error}");
        }
        Assert.Empty(failures);

        // Type names match case-insensitively; a type without a parser is answered unchecked.
        Assert.True(AddressValidation.Validate("siemens s7", "M10.3", "BOOL", "").Valid);
        // Beckhoff ADS has no parser, so the answer is unchecked but valid, with the address
        // trimmed to MAIN.x.
        Assert.Equal((false, true, "MAIN.x"), (AddressValidation.Validate("Beckhoff ADS", " MAIN.x ", "", "") is var u ? (u.Checked, u.Valid, u.NormalizedAddress) : default));
        // Even an unchecked type refuses an empty address.
        Assert.False(AddressValidation.Validate("Beckhoff ADS", "", "", "").Valid);
    }

    /// <summary>
    /// Level on plc1 feeds the single mapping into Count, which is a signal on udp1. That makes
    /// Count the name that clashes in the collision test.
    /// </summary>
    private const string RenameConfig = """
        {"interfaces":[
          {"id":"plc1","type":"modbus","enabled":true,"signals":[{"name":"Level","protocolAddress":"HR0","type":"Outint"}]},
          {"id":"udp1","type":"udp","enabled":false,"signals":[{"name":"Count","protocolAddress":"0:INT","type":"Outint"}]}],
         "mappings":[{"sourceSignal":"Level","destSignal":"Count"}]}
        """;

    /// <summary>
    /// Writes the config into config/connect-config.json under a fresh temporary folder and starts
    /// the host from that folder.
    /// </summary>
    private static async Task<GatewayHost> RenameHostAsync()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        await File.WriteAllTextAsync(Path.Combine(root, "config", "connect-config.json"), RenameConfig);
        return await GatewayHost.StartAsync(root);
    }

    [Fact]
    public async Task Rename_PreviewThenApplyOnceUnderItsOperationId()
    {
        await using var host = await RenameHostAsync();
        // The preview lists plc1 as the only interface touched, counts one changed mapping, and
        // returns the renameRevision that the apply step must echo.
        var preview = await host.Client.PostAsync("/api/v1/signals/rename", Json("""{"oldName":"Level","newName":"Height","preview":true}"""));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        var planned = await ReadAsync(preview);
        Assert.Equal("preview", planned.GetProperty("status").GetString());
        Assert.Equal("plc1", Assert.Single(planned.GetProperty("interfaces").EnumerateArray()).GetProperty("id").GetString());
        Assert.Equal(1, planned.GetProperty("changedMappings").GetInt32());
        var revision = planned.GetProperty("renameRevision").GetString()!;
        Assert.Equal("Level", host.Service<ConfigStore>().Config.Interfaces[0].Signals[0].Name);   // a preview changes nothing

        // Applying needs both the operationId and the renameRevision from the preview. The $$ raw
        // string keeps single braces literal and interpolates {{revision}}.
        var apply = Json($$"""{"oldName":"Level","newName":"Height","operationId":"op-1","renameRevision":"{{revision}}"}""");
        var applied = await host.Client.PostAsync("/api/v1/signals/rename", apply);
        Assert.Equal(HttpStatusCode.OK, applied.StatusCode);
        var committed = await ReadAsync(applied);
        Assert.Equal("committed", committed.GetProperty("status").GetString());
        var config = host.Service<ConfigStore>().Config;
        Assert.Equal("Height", config.Interfaces[0].Signals[0].Name);
        Assert.Equal("Height", config.Mappings[0].SourceSignal);
        // The rename reaches the in-memory signal name, the mapping source and the config file on
        // disk.
        Assert.Contains("Height", await File.ReadAllTextAsync(host.ConfigPath));

        // The same operation again answers the recorded outcome and renames nothing twice.
        var repeat = await host.Client.PostAsync("/api/v1/signals/rename",
            Json($$"""{"oldName":"Level","newName":"Height","operationId":"op-1","renameRevision":"{{revision}}"}"""));
        // Repeating op-1 returns the committed result again with the same renameRevision, instead
        // of a new rename.
        Assert.Equal(HttpStatusCode.OK, repeat.StatusCode);
        Assert.Equal(committed.GetProperty("renameRevision").GetString(), (await ReadAsync(repeat)).GetProperty("renameRevision").GetString());
        // The outcome can be queried by operation id; an id never used answers "unknown".
        var status = await ReadAsync(await host.Client.GetAsync("/api/v1/signals/rename/op-1"));
        Assert.Equal("committed", status.GetProperty("status").GetString());
        Assert.Equal("unknown", (await ReadAsync(await host.Client.GetAsync("/api/v1/signals/rename/op-9"))).GetProperty("status").GetString());
    }

    /// <summary>The refusals the rename rests on: bad names, missing operation data, a stale revision, a name collision.</summary>
    [Fact]
    public async Task Rename_RefusesBadNamesMissingOperationDataStaleRevisionsAndCollisions()
    {
        await using var host = await RenameHostAsync();
        // Posts a rename request and returns the status code with the parsed body.
        async Task<(HttpStatusCode, JsonElement)> Post(string json)
        {
            var response = await host.Client.PostAsync("/api/v1/signals/rename", Json(json));
            return (response.StatusCode, await ReadAsync(response));
        }

        // Each of these bodies gets 400 with the error "validation". A request without preview
        // must carry an operationId and a renameRevision.
        foreach (var bad in new[]
                 {
                     """{"oldName":"Level","newName":"Level","preview":true}""",       // identical
                     """{"oldName":"Level","newName":" Height","preview":true}""",     // leading blank
                     """{"oldName":"","newName":"Height","preview":true}""",           // empty
                     """{"oldName":"Level","newName":"A\u0001","preview":true}""",     // control character
                     """{"oldName":"Level","newName":"Height"}""",                     // no operationId
                     """{"oldName":"Level","newName":"Height","operationId":"op-1"}""", // no renameRevision
                 })
        {
            var (code, body) = await Post(bad);
            Assert.Equal((HttpStatusCode.BadRequest, "validation"), (code, body.GetProperty("error").GetString()));
        }

        // A wrong revision gets 409 revision-mismatch. The body still carries the current
        // renameRevision, which is reused below.
        var (stale, staleBody) = await Post("""{"oldName":"Level","newName":"Height","operationId":"op-2","renameRevision":"not-the-revision"}""");
        Assert.Equal((HttpStatusCode.Conflict, "revision-mismatch"), (stale, staleBody.GetProperty("error").GetString()));

        // Count already exists on udp1, so even a preview is refused. The collision entry names
        // the interface and the topic.
        var (collision, collisionBody) = await Post("""{"oldName":"Level","newName":"Count","preview":true}""");
        Assert.Equal((HttpStatusCode.Conflict, "signal-rename-conflict"), (collision, collisionBody.GetProperty("error").GetString()));
        Assert.Equal(("udp1", "Count"), (collisionBody.GetProperty("collisions")[0].GetProperty("interfaceId").GetString(), collisionBody.GetProperty("collisions")[0].GetProperty("topic").GetString()));

        // A stale If-Match is refused too; nothing was renamed by any of these.
        var revision = staleBody.GetProperty("renameRevision").GetString();
        // This request carries a valid renameRevision, so the If-Match header alone decides the
        // refusal.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/signals/rename")
        {
            Content = Json($$"""{"oldName":"Level","newName":"Height","operationId":"op-3","renameRevision":"{{revision}}"}"""),
        };
        // The If-Match value has the form Instance:Revision. Using the revision minus one makes it
        // stale, and the request is answered 409.
        request.Headers.TryAddWithoutValidation("If-Match", host.Service<ConfigStore>().Instance + ":" + (host.Service<ConfigStore>().Revision - 1));
        Assert.Equal(HttpStatusCode.Conflict, (await host.Client.SendAsync(request)).StatusCode);
        // After all these refusals, the signal is still named Level.
        Assert.Equal("Level", host.Service<ConfigStore>().Config.Interfaces[0].Signals[0].Name);
    }
}
