/*
 * Tests core rules without HTTP. Batches of configuration ops go through
 * ConfigOpsEndpoints.RunAsync against a ConfigStore loaded from a file in a fresh temp directory.
 * SignalStore admission is checked against an unlicensed LicenseService and against a fixed limit
 * delegate, along with its change notifications and owner release. ProjectSecrets is checked as it
 * blanks passwords into a sidecar dictionary and restores them from it.
 */
using dalnebex.Connect.Api;
using dalnebex.Connect.Config;
using dalnebex.Connect.Core;
using dalnebex.Connect.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>The rules the configuration and signal jobs rest on.</summary>
public class CoreRuleTests
{
    /// <summary>
    /// No entitlement source is passed, so the service reports the state "missing" and does not
    /// allow the gateway.
    /// </summary>
    private static LicenseService UnlicensedService(string root) =>
        new(new LicenseStore(NullLogger<LicenseStore>.Instance, directory: Path.Combine(root, "license")),
            NullLogger<LicenseService>.Instance);

    private static async Task<ConfigStore> LoadedStoreAsync()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        // Each call gets its own directory, so no two tests share a configuration file or licence
        // store.
        var store = new ConfigStore(NullLogger<ConfigStore>.Instance, Path.Combine(root, "connect-config.json"), UnlicensedService(root));
        await store.LoadAsync();
        return store;
    }

    private static ConfigOpRequest AddInterface(string id) =>
        new() { Op = ConfigOpNames.InterfaceAdd, Interface = new InterfaceConfig { Id = id, Type = "mqtt", Enabled = false } };

    [Fact]
    public async Task ConfigOps_StaleRevisionIsRefusedAndTheCurrentOneCommits()
    {
        var store = await LoadedStoreAsync();
        var start = store.Revision;

        // Revision start+5 does not match the store's revision, so nothing is committed and the
        // interface list stays empty.
        var stale = await ConfigOpsEndpoints.RunAsync(store, [AddInterface("a")], start + 5, store.Instance, CancellationToken.None);
        Assert.Equal(ConfigApplyOutcome.RevisionMismatch, stale.Applied.Outcome);
        Assert.Empty(store.Config.Interfaces);

        // The revision is right, but a different instance id is refused just the same: both must
        // match.
        var otherInstance = await ConfigOpsEndpoints.RunAsync(store, [AddInterface("a")], start, "another-host", CancellationToken.None);
        Assert.Equal(ConfigApplyOutcome.RevisionMismatch, otherInstance.Applied.Outcome);

        var fresh = await ConfigOpsEndpoints.RunAsync(store, [AddInterface("a")], start, store.Instance, CancellationToken.None);
        Assert.Equal(ConfigApplyOutcome.Committed, fresh.Applied.Outcome);
        Assert.True(store.Revision > start);
        Assert.Single(store.Config.Interfaces, i => i.Id == "a");
    }

    [Fact]
    public async Task ConfigOps_OneInvalidOpRejectsTheWholeBatch()
    {
        var store = await LoadedStoreAsync();
        var signalWithoutType = new ConfigOpRequest { Op = ConfigOpNames.SignalUpsert, InterfaceId = "a", Name = "start" };
        var duplicate = AddInterface("a");

        // The first op is valid, but the next three fail: a signal with no type, a second
        // interface "a" in the same batch, and an unknown op name. The whole batch is rejected, so
        // even op 0's interface is not committed.
        var response = await ConfigOpsEndpoints.RunAsync(store,
            [AddInterface("a"), signalWithoutType, duplicate, new ConfigOpRequest { Op = "no.such.op" }],
            null, null, CancellationToken.None);

        Assert.Equal(ConfigApplyOutcome.Rejected, response.Applied.Outcome);
        Assert.Equal(ConfigOpStatus.Rejected, response.Results[1].Outcome);
        Assert.Equal(ConfigOpStatus.Rejected, response.Results[2].Outcome);
        Assert.Equal(ConfigOpStatus.Rejected, response.Results[3].Outcome);
        Assert.Empty(store.Config.Interfaces);
    }

    [Fact]
    public void SignalStore_WithoutLicence_AdmitsNoSignal()
    {
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        var license = UnlicensedService(root);
        Assert.False(license.GatewayAllowed);
        Assert.Equal("missing", license.GetStatus(0).State);

        var store = new SignalStore(NullLogger<SignalStore>.Instance, license);
        // Without a licence the store admits no signal and reports limit_reached.
        var result = store.Register("press.start", "bool", false, initialized: true);

        Assert.False(result.IsAdmitted);
        Assert.Equal("limit_reached", result.Code);
        Assert.False(store.IsRegistered("press.start"));
    }

    [Fact]
    public void SignalStore_OwnedAdmissionIsAllOrNothingAndReleasedWithItsOwner()
    {
        // The delegate caps the store at two signals.
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 2);
        Assert.True(store.AdmitOwned("plc1", ["a", "b"]).IsAdmitted);

        // "b" is already held by plc1, but "c" would be a third signal, so the batch fails and
        // only "c" is named as rejected.
        var over = store.AdmitOwned("plc2", ["b", "c"]);
        Assert.False(over.IsAdmitted);
        Assert.Equal(["c"], over.RejectedNames);

        store.RemoveOwner("plc1");
        // Removing plc1 releases a and b, so both of plc2's names now fit under the cap.
        Assert.True(store.AdmitOwned("plc2", ["b", "c"]).IsAdmitted);
    }

    [Fact]
    public void SignalStore_NotifiesChangesOnceWithTheirOriginUntilUnsubscribed()
    {
        var store = new SignalStore(NullLogger<SignalStore>.Instance, () => 10);
        store.Register("speed", "int", 0, initialized: true);
        var plain = new List<object>();
        var withOrigin = new List<(object Value, string Origin)>();
        var unsubscribe = store.Subscribe("speed", plain.Add);
        store.SubscribeWithOrigin("speed", (value, origin) => withOrigin.Add((value, origin)));

        // The plain subscriber is notified once, for 5: the repeated 5 changes nothing, and it is
        // unsubscribed before 6 is set.
        store.Set("speed", 5, "viewer:1");
        store.Set("speed", 5, "viewer:2");   // unchanged: no notification
        unsubscribe();
        store.Set("speed", 6);

        Assert.Equal([5], plain);
        // The origin subscriber also receives 6, with a null origin because that Set passed none.
        Assert.Equal([(5, "viewer:1"), (6, (string)null!)], withOrigin);
        Assert.Equal(6, store.Get("speed"));
    }

    [Fact]
    public void ProjectSecrets_TwoPasswordsOfOneInterfaceKeepTheirOwnSidecarKeys()
    {
        var iface = new InterfaceConfig { Id = "plc1", CtrlX = new() { Password = "alpha" }, CtrlXDataLayer = new() { Password = "beta" } };
        var sidecar = new Dictionary<string, string>();
        // Blank returns true here because it moved the two passwords into the sidecar; Resolve
        // then restores each one from its own key, so "alpha" and "beta" are not swapped or
        // merged.
        Assert.True(ProjectSecrets.Blank([iface], SecretResolution.Empty, sidecar));
        ProjectSecrets.Resolve([iface], sidecar);
        Assert.Equal(("alpha", "beta"), (iface.CtrlX.Password, iface.CtrlXDataLayer.Password));
    }
}
