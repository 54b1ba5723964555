/*
 * Tests the historian. Values set on SignalStore signals flagged Record are sampled, queued and
 * written to the InfluxDbStandIn raw bucket, and the status, signals and query routes read state
 * and series back. HistorianCell composes the historian services and routes on loopback with a
 * ManualClock as IClock, so each test moves the clock before setting a value and the written
 * timestamps are exact. One test instead runs the licence-checked GatewayHost, which answers 403
 * and records nothing. The rest check the sampling rules, the bounded write queue, token rejection
 * and how queries pick a bucket, widen windows and validate input.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Connect.Historian;
using dalnebex.Stubs.Servers.InfluxDb;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static dalnebex.Tests.Core.Wait;

namespace dalnebex.Tests.Runtime;

/// <summary>The historian. InfluxWriterService records the signals marked Record into the InfluxDB
/// stand-in; /api/historian/status|signals|query read them back. Through the composed host the licence feature gate
/// refuses; behind it the historian runs as Program composes it (AddHistorian, MapHistorianEndpoints) without a
/// LicenseService, with a clock the test moves.</summary>
[Collection(GatewayCollection.Name)]
public class HistorianTests
{
    private const string Project = "plant1";
    /// <summary>
    /// One bucket per resolution, named from the project; the Plans test shows queries choosing
    /// raw, -1m or -1h by the age of the range.
    /// </summary>
    private static readonly string[] Buckets = [Project + "-raw", Project + "-1m", Project + "-1h"];

    /// <summary>
    /// The time is kept as UTC ticks behind Interlocked, so Set and reads from other threads never
    /// see a torn 64-bit value; it changes only when Set is called.
    /// </summary>
    private sealed class ManualClock(DateTimeOffset start) : IClock
    {
        private long ticks = start.UtcTicks;
        public DateTimeOffset UtcNow => new(Interlocked.Read(ref ticks), TimeSpan.Zero);
        public void Set(DateTimeOffset time) => Interlocked.Exchange(ref ticks, time.UtcTicks);
    }

    /// <summary>The historian services and endpoints as Program composes them, no LicenseService, on loopback.</summary>
    private sealed class HistorianCell : IAsyncDisposable
    {
        public required InfluxDbStandIn Influx { get; init; }
        public required WebApplication App { get; init; }
        public required HttpClient Client { get; init; }
        public required string Root { get; init; }
        public required ManualClock Clock { get; init; }
        /// <summary>
        /// Resolved from the app on each access, so these are the instances the running historian
        /// uses.
        /// </summary>
        public SignalStore Signals => App.Services.GetRequiredService<SignalStore>();
        public HistorianStatus Status => App.Services.GetRequiredService<HistorianStatus>();
        public IHistorianQueryService Historian => App.Services.GetRequiredService<IHistorianQueryService>();
        public IReadOnlyList<InfluxPoint> Raw => Influx.Points(Project + "-raw");

        /// <summary>
        /// influxSettings is spliced inside the InfluxDb object, so it must begin with a comma; a
        /// given token replaces influx.Token in the config.
        /// </summary>
        public static async Task<HistorianCell> StartAsync(DateTimeOffset start, string influxSettings, string? token = null)
        {
            var influx = await InfluxDbStandIn.StartAsync(Buckets);
            var root = Directory.CreateTempSubdirectory("dalnebex-historian-").FullName;
            var configPath = Path.Combine(root, ConfigStore.ConfigFileName);
            await File.WriteAllTextAsync(configPath, ConfigJson(influx, influxSettings, token));
            var clock = new ManualClock(start);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Services.AddSingleton(_ => new ConfigStore(NullLogger<ConfigStore>.Instance, configPath));
            builder.Services.AddSingleton(_ => new SignalStore(NullLogger<SignalStore>.Instance, () => 1000));
            builder.Services.AddHistorian();
            // Added after AddHistorian: with several IClock registrations the container resolves
            // the last one, so this clock is the one injected.
            builder.Services.AddSingleton<IClock>(clock);
            var app = builder.Build();
            // Loaded before StartAsync, so the services started there see the InfluxDb settings
            // and Record flags from the file.
            await app.Services.GetRequiredService<ConfigStore>().LoadAsync();
            app.MapHistorianEndpoints();
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new HistorianCell { Influx = influx, App = app, Client = new HttpClient { BaseAddress = new Uri(address) }, Root = root, Clock = clock };
        }

        /// <summary>Waits until the writer has subscribed to every recorded signal.</summary>
        public Task Subscribed(params string[] names) =>
            Until(() => names.All(n => Signals.GetSubscriberCount(n) > 0), "the writer's subscriptions");

        /// <summary>
        /// Teardown runs in reverse of start-up: client, app, then Influx. An IOException while
        /// deleting the temp directory is swallowed so cleanup cannot fail the test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            await Influx.DisposeAsync();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Defaults write every change: no minimum interval, no deadband, and MaxIntervalMs at 3 600
    /// 000 ms, an hour, so heartbeats stay out of short tests. Temp and Count are recorded, Other
    /// is not. Tests passing a key already present here, such as FloatDeadbandPercent, rely on the
    /// later key taking effect.
    /// </summary>
    private static string ConfigJson(InfluxDbStandIn influx, string influxSettings, string? token = null) => $$"""
        {"InfluxDb":{"Enabled":true,"Url":"{{influx.Url}}","Token":"{{token ?? influx.Token}}","Org":"{{influx.Org}}","Project":"{{Project}}",
                     "FlushIntervalMs":20,"MinIntervalMs":0,"FloatDeadbandPercent":0,"MaxIntervalMs":3600000{{influxSettings}}},
         "Interfaces":[{"Id":"line","Type":"mqtt","Enabled":false,"Signals":[
            {"Name":"Temp","Type":"REAL","Record":true},
            {"Name":"Count","Type":"INT","Record":true},
            {"Name":"Other","Type":"REAL","Record":false}]}]}
        """;

    /// <summary>
    /// One field's values ordered by nanosecond timestamp, whatever order the points were stored
    /// in.
    /// </summary>
    private static double[] Values(IEnumerable<InfluxPoint> points, string field) =>
        points.Where(p => p.Field == field).OrderBy(p => p.TimeNs).Select(p => p.Value).ToArray();

    /// <summary>
    /// Whole-second UTC ISO-8601 text, escaped with EscapeDataString for use as a query value.
    /// </summary>
    private static string Iso(DateTimeOffset time) => Uri.EscapeDataString(time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

    /// <summary>
    /// The body is always parsed, so every route called through this must answer with JSON, errors
    /// included.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    /// <summary>Thirty minutes ago, on a whole minute: inside the raw bucket's retention.</summary>
    private static DateTimeOffset RecentMinute()
    {
        // Truncated to the whole minute so one-minute windows line up with written times; for
        // example 12:47:33 now gives 12:17:00.
        var now = DateTimeOffset.UtcNow.AddMinutes(-30);
        return new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, TimeSpan.Zero);
    }

    [Fact]
    public async Task Job_RecordedSignalsAreWrittenAndQueriedBackThroughTheApi()
    {
        var t0 = RecentMinute();
        await using var cell = await HistorianCell.StartAsync(t0, "");
        await cell.Subscribed("Temp", "Count");
        cell.Signals.Set("Temp", 20.0);
        cell.Signals.Set("Count", 1);
        cell.Signals.Set("Other", 5.0);
        // Each clock step comes before the values it stamps: Temp is written at t0, t0+1m and
        // t0+2m, Count at t0 and t0+1m, and Other never, as it is not flagged Record.
        cell.Clock.Set(t0.AddMinutes(1));
        cell.Signals.Set("Temp", 21.5);
        cell.Signals.Set("Count", 2);
        cell.Clock.Set(t0.AddMinutes(2));
        cell.Signals.Set("Temp", 23.0);
        await Until(() => Values(cell.Raw, "Temp").Length == 3 && Values(cell.Raw, "Count").Length == 2, "the recorded points");

        // One layout: measurement = project, field = signal, tag signal_type, bucket <project>-raw of the org.
        Assert.All(cell.Raw, p => Assert.Equal(Project, p.Measurement));
        Assert.Equal("number", cell.Raw.First(p => p.Field == "Temp").Tags["signal_type"]);
        Assert.Equal("integer", cell.Raw.First(p => p.Field == "Count").Tags["signal_type"]);
        Assert.DoesNotContain(cell.Raw, p => p.Field == "Other");
        // The first Temp point carries the manual clock's t0, not wall-clock time.
        Assert.Equal(t0, cell.Raw.Where(p => p.Field == "Temp").Min(p => p.Time));

        var (code, status) = await GetAsync(cell.Client, "/api/historian/status");
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal(Project + "-raw", status.GetProperty("bucket").GetString());
        Assert.Equal(0, status.GetProperty("droppedPoints").GetInt64());

        var (_, signals) = await GetAsync(cell.Client, "/api/historian/signals");
        // Only recorded signals are listed, sorted by name, and both are active.
        Assert.Equal(["Count:True", "Temp:True"], signals.EnumerateArray()
            .Select(s => s.GetProperty("name").GetString() + ":" + s.GetProperty("active").GetBoolean()).ToArray());

        // With duration=1m each window is stamped with its end: the value set at t0 falls in the
        // window ending at t0+1m, so the three Temp values come back at t0+1, +2 and +3 minutes.
        var (queryCode, series) = await GetAsync(cell.Client,
            $"/api/historian/query?signal=Temp&signal=Count&from={Iso(t0.AddMinutes(-1))}&to={Iso(t0.AddMinutes(5))}&duration=1m");
        Assert.Equal(HttpStatusCode.OK, queryCode);
        var temp = series.EnumerateArray().Single(s => s.GetProperty("signal").GetString() == "Temp");
        Assert.Equal([20.0, 21.5, 23.0], temp.GetProperty("values").EnumerateArray().Select(v => v.GetDouble()).ToArray());
        Assert.Equal(new[] { 1, 2, 3 }.Select(m => t0.AddMinutes(m).ToUnixTimeMilliseconds()).ToArray(),
            temp.GetProperty("ts").EnumerateArray().Select(v => v.GetInt64()).ToArray());
        var count = series.EnumerateArray().Single(s => s.GetProperty("signal").GetString() == "Count");
        // Count's integers come back as the doubles 1 and 2.
        Assert.Equal([1.0, 2.0], count.GetProperty("values").EnumerateArray().Select(v => v.GetDouble()).ToArray());
    }

    [Fact]
    public async Task Licence_TheComposedHostRefusesTheHistorianAndRecordsNothing()
    {
        await using var influx = await InfluxDbStandIn.StartAsync(Buckets);
        var root = Directory.CreateTempSubdirectory("dalnebex-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        await File.WriteAllTextAsync(Path.Combine(root, "config", ConfigStore.ConfigFileName), ConfigJson(influx, ""));
        await using var host = await GatewayHost.StartAsync(root);

        // Every historian route answers 403 and names the historian feature.
        foreach (var route in new[] { "/api/historian/status", "/api/historian/signals", "/api/historian/query?signal=Temp&from=2026-01-01T00:00:00Z&to=2026-01-02T00:00:00Z" })
        {
            var (code, body) = await GetAsync(host.Client, route);
            Assert.Equal(HttpStatusCode.Forbidden, code);
            Assert.Equal("historian", body.GetProperty("feature").GetString());
        }
        var status = host.Service<HistorianStatus>();
        // The writer's refusal lands asynchronously, so the status is polled until its reason is
        // set; then nothing is subscribed and nothing reached Influx.
        await Until(() => status.GetSnapshot().DisabledReason?.StartsWith("Historian License not active", StringComparison.Ordinal) == true, "the writer's licence refusal");
        Assert.Empty(host.Service<SignalStore>().GetRecordedSignalNames());
        Assert.Equal(0, host.Service<SignalStore>().GetSubscriberCount("Temp"));
        Assert.False(status.GetSnapshot().Enabled);
        Assert.Equal(0, influx.Writes);
        Assert.Empty(influx.Queries);
    }

    // ------------------------------------------------------------------ rules: sampling

    [Fact]
    public void Sampler_DeadbandMinimumAndMaximumInterval()
    {
        var t = DateTimeOffset.UnixEpoch.AddDays(20000);
        // Deadband 1 %, minimum interval 100 ms, maximum 1 s. Floats are compared with the last
        // written value: 100.9 differs from 100 by 0.9, under 1 % of 100, and is dropped; 101.5
        // differs by 1.5 and is written at 300 ms; 150 at 350 ms is only 50 ms after that write;
        // 101.5 at 1300 ms comes 1000 ms later and is rewritten though unchanged.
        var sampler = new SignalSampler(1.0, TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1), new ManualClock(t));
        Assert.True(sampler.ShouldWrite("a", 100.0, t));                          // first value
        Assert.False(sampler.ShouldWrite("a", 100.9, t.AddMilliseconds(200)));    // inside 1 % deadband
        Assert.True(sampler.ShouldWrite("a", 101.5, t.AddMilliseconds(300)));     // outside
        Assert.False(sampler.ShouldWrite("a", 150.0, t.AddMilliseconds(350)));    // before the minimum interval
        Assert.True(sampler.ShouldWrite("a", 101.5, t.AddMilliseconds(1300)));    // heartbeat: unchanged after max interval
        Assert.True(sampler.ShouldWrite("n", 5, t));
        Assert.True(sampler.ShouldWrite("n", 6, t.AddMilliseconds(200)));          // integers: any change, no deadband
        // An unchanged integer 200 ms after its write is neither a change nor due for a heartbeat.
        Assert.False(sampler.ShouldWrite("n", 6, t.AddMilliseconds(400)));
        Assert.True(sampler.ShouldWrite("b", true, t));
        Assert.True(sampler.ShouldWrite("b", false, t.AddMilliseconds(200)));
        // Clear forgets every signal's last write, so the next value counts as a first value
        // again.
        sampler.Clear();
        Assert.True(sampler.ShouldWrite("a", 101.5, t.AddMilliseconds(1301)));
    }

    [Fact]
    public async Task Writer_DeadbandDropsSmallChanges_HeartbeatRewritesAnUnchangedValue()
    {
        var t0 = RecentMinute();
        // Deadband 1 %, heartbeat 1000 ms. 7.05 differs from 7.0 by 0.05, under 0.07 (1 % of 7),
        // so only 7 and 8 are written.
        await using var cell = await HistorianCell.StartAsync(t0, ""","FloatDeadbandPercent":1,"MaxIntervalMs":1000""");
        await cell.Subscribed("Temp");
        cell.Signals.Set("Temp", 7.0);
        cell.Clock.Set(t0.AddMilliseconds(500));
        cell.Signals.Set("Temp", 7.05);                 // within 1 %: not written
        cell.Clock.Set(t0.AddMilliseconds(600));
        cell.Signals.Set("Temp", 8.0);
        await Until(() => Values(cell.Raw, "Temp").Length == 2, "7 and 8");
        Assert.Equal([7.0, 8.0], Values(cell.Raw, "Temp"));

        // No value is set here: the rewrite comes from moving the clock 1100 ms past the write of
        // 8 at 600 ms, and it is stamped with the clock's 1700 ms.
        cell.Clock.Set(t0.AddMilliseconds(1700));       // a second after the last write: the heartbeat repeats it
        await Until(() => Values(cell.Raw, "Temp").Length == 3, "the heartbeat");
        var last = cell.Raw.Where(p => p.Field == "Temp").MaxBy(p => p.TimeNs)!;
        Assert.Equal((8.0, t0.AddMilliseconds(1700)), (last.Value, last.Time));
    }

    [Fact]
    public async Task Writer_BoundedQueueDropsTheOldestWhileInfluxStalls_AndAWrongTokenIsAnAuthError()
    {
        var t0 = RecentMinute();
        // Capacity 2 and batch size 1 while Influx holds writes: ten values against one batch in
        // flight and two queue slots, so the test expects at least seven drops.
        await using (var cell = await HistorianCell.StartAsync(t0, ""","ChannelCapacity":2,"BatchSize":1"""))
        {
            await cell.Subscribed("Temp");
            cell.Influx.HoldWrites();
            for (var i = 1; i <= 10; i++)
            {
                cell.Clock.Set(t0.AddSeconds(i));
                cell.Signals.Set("Temp", (double)i);
            }
            await Until(() => cell.Status.GetSnapshot().DroppedPoints >= 7, "dropped points");
            cell.Influx.ReleaseWrites();
            await Until(() => Values(cell.Raw, "Temp").Contains(10.0), "the newest value");
            // Dropping the oldest keeps 9 and 10; 1 and 2 may already have left the queue, so only
            // 3 to 8 must be missing.
            Assert.DoesNotContain(Values(cell.Raw, "Temp"), v => v is >= 3 and <= 8);
            var (_, status) = await GetAsync(cell.Client, "/api/historian/status");
            Assert.True(status.GetProperty("droppedPoints").GetInt64() >= 7);
        }

        // A second cell configured with a token Influx does not accept.
        await using (var cell = await HistorianCell.StartAsync(t0, "", token: "wrong"))
        {
            await cell.Subscribed("Temp");
            cell.Signals.Set("Temp", 1.0);
            HistorianStatusSnapshot seen = cell.Status.GetSnapshot();
            // The lambda stores each snapshot in seen, so the one checked below is the snapshot
            // that showed AuthError.
            await Until(() => (seen = cell.Status.GetSnapshot()).AuthError, "the auth error");
            Assert.Equal("InfluxDB rejected the configured token.", seen.DisabledReason);
            Assert.Empty(cell.Raw);
        }
    }

    // ------------------------------------------------------------------ rules: query plans and time ranges

    [Fact]
    public async Task Plans_BucketByAgeWindowWidenedAndRangesValidated()
    {
        var now = DateTimeOffset.UtcNow;
        await using var cell = await HistorianCell.StartAsync(now, "");
        var historian = cell.Historian;
        string[] temp = ["Temp"];

        // Bucket by age of the range: an hour back reads raw, 30 days back the minute aggregates,
        // 400 days back the hourly ones.
        Assert.Equal(Project + "-raw", historian.CreatePlan(temp, now.AddHours(-1), now).Bucket);
        Assert.Equal(Project + "-1m", historian.CreatePlan(temp, now.AddDays(-30), now).Bucket);
        Assert.Equal(Project + "-1h", historian.CreatePlan(temp, now.AddDays(-400), now.AddDays(-399)).Bucket);
        Assert.Equal(TimeSpan.FromMinutes(5), historian.CreatePlan(temp, now.AddDays(-1), now, TimeSpan.FromMinutes(5)).Window);
        // Over one day a 5 min window (288 windows) is kept, while a 1 s window is widened to
        // 17.28 s, as 86 400 s / 17.28 s = 5000 windows.
        Assert.Equal(TimeSpan.FromSeconds(17.28), historian.CreatePlan(temp, now.AddDays(-1), now, TimeSpan.FromSeconds(1)).Window);
        // Duplicate signal names collapse to one.
        Assert.Equal(["Temp"], historian.CreatePlan(["Temp", "Temp"], now.AddHours(-1), now).Signals);
        // Refused: no signal, an empty range, a range 3651 days long, and a zero window.
        Assert.Throws<HistorianValidationException>(() => historian.CreatePlan([], now.AddHours(-1), now));
        Assert.Throws<HistorianValidationException>(() => historian.CreatePlan(temp, now, now));
        Assert.Throws<HistorianValidationException>(() => historian.CreatePlan(temp, now.AddDays(-3651), now));
        Assert.Throws<HistorianValidationException>(() => historian.CreatePlan(temp, now.AddHours(-1), now, TimeSpan.Zero));

        // A month back is answered from the minute aggregates (as a downsampling task would have written them),
        // averaged over the requested window; the raw bucket does not know the signal there.
        var day = new DateTimeOffset(now.AddDays(-30).Date, TimeSpan.Zero);
        // Point times are nanoseconds since the epoch; a tick is 100 ns, hence the factor 100.
        // Values 1, 3 and 10 sit at minutes 0, 1 and 60 of the day.
        foreach (var (minute, value) in new[] { (0, 1.0), (1, 3.0), (60, 10.0) })
            cell.Influx.Add(Project + "-1m", new InfluxPoint(Project, new Dictionary<string, string> { ["signal_type"] = "number" }, "Temp", value,
                (day.AddMinutes(minute) - DateTimeOffset.UnixEpoch).Ticks * 100));
        var (code, series) = await GetAsync(cell.Client, $"/api/historian/query?signal=Temp&from={Iso(day)}&to={Iso(day.AddHours(3))}&duration=1h");
        Assert.Equal(HttpStatusCode.OK, code);
        var only = series.EnumerateArray().Single();
        // Hourly windows stamped with their end: the first hour averages 1 and 3 to 2 at day+1h,
        // the second holds 10 at day+2h, and the empty third hour gives no entry.
        Assert.Equal([2.0, 10.0], only.GetProperty("values").EnumerateArray().Select(v => v.GetDouble()).ToArray());
        Assert.Equal([day.AddHours(1).ToUnixTimeMilliseconds(), day.AddHours(2).ToUnixTimeMilliseconds()],
            only.GetProperty("ts").EnumerateArray().Select(v => v.GetInt64()).ToArray());
        Assert.Contains(cell.Influx.Queries, q => q.Contains($"from(bucket: \"{Project}-1m\")", StringComparison.Ordinal));

        // Temp has no raw points in this cell, so the last-hour query calls it unknown; the other
        // cases are a non-ISO from, an unsupported duration and no signal. Each must answer 400
        // with an error starting with the given text.
        foreach (var (query, error) in new[]
                 {
                     ($"signal=Temp&from={Iso(now.AddHours(-1))}&to={Iso(now)}", "Unknown Historian signal(s): Temp"),
                     ($"signal=Temp&from=yesterday&to={Iso(now)}", "from and to must be ISO-8601"),
                     ($"signal=Temp&from={Iso(now.AddHours(-1))}&to={Iso(now)}&duration=1mo", "duration must be"),
                     ($"from={Iso(now.AddHours(-1))}&to={Iso(now)}", "At least one signal is required."),
                 })
        {
            var (status, body) = await GetAsync(cell.Client, "/api/historian/query?" + query);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith(error, body.GetProperty("error").GetString());
        }
    }
}
