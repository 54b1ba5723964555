/*
 * Tests the STEP import endpoints, and the JT endpoint for the licence gate. One test starts the
 * full GatewayHost without a licence and expects 403 naming the feature. The others each build an
 * ImportCell: a WebApplication on a loopback port that runs Program.AddImport and
 * Program.MapImport, with a LicenseService fed by GrantedImportEntitlement and the converter paths
 * set to StepConverter.py and JtConverter.py. Step writes small STEP texts from points; tests post
 * them, poll the job with ImportCell.PollAsync and read the model with ImportCell.Gltf. The hold
 * file named in CONVERTER_STANDIN_HOLD pauses conversions in the throttle test.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using dalnebex.Connect;
using dalnebex.Connect.Licensing;
using dalnebex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace dalnebex.Tests.Cad;

/// <summary>
/// STEP import (/api/import/step): the composed host refuses it without a CAD import licence; behind the gate
/// the import registrations (Program.AddImport/MapImport) run in a test host whose LicenseService is given a
/// granted entitlement through its entitlement seam (no key), against the StepConverter stand-in.
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class StepImportTests
{
    /// <summary>
    /// Writes one CARTESIAN_POINT entity per point, numbered #1 to #n. Invariant formatting keeps
    /// '.' as the decimal mark in any culture, and 0.0## gives one to three decimals, so 10 is
    /// written "10.0" and 2.5 is written "2.5".
    /// </summary>
    internal static string Step(params (double X, double Y, double Z)[] points)
    {
        var text = new StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('part'),'2;1');\nENDSEC;\nDATA;\n");
        for (var i = 0; i < points.Length; i++)
            text.Append(FormattableString.Invariant($"#{i + 1}=CARTESIAN_POINT('',({points[i].X:0.0##},{points[i].Y:0.0##},{points[i].Z:0.0##}));\n"));
        return text.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
    }

    /// <summary>
    /// Four points whose per-axis maxima are x 10, y 5 and z 2.5; the text is well over 100 bytes,
    /// so both 100-byte caps refuse it.
    /// </summary>
    internal static readonly string Plate = Step((0, 0, 0), (10, 0, 0), (10, 5, 0), (0, 5, 2.5));

    [Fact]
    public async Task Composed_host_refuses_step_and_jt_import_without_a_licence()
    {
        // A fresh temp root for each run; ExtractRoot places the extracted tools under it.
        var root = Directory.CreateTempSubdirectory("dalnebex-import-").FullName;
        await using var host = await GatewayHost.StartAsync(root, [$"--ConverterTools:ExtractRoot={Path.Combine(root, "tools")}"]);
        // Each path is paired with the licence feature key that the 403 body must name.
        foreach (var (path, feature) in new[] { ("/api/import/step", LicenseFeatureKeys.CadImport), ("/api/import/jt", LicenseFeatureKeys.JtImport) })
        {
            var response = await host.Client.PostAsync(path, new ByteArrayContent(Encoding.ASCII.GetBytes(Plate)));
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal(feature, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("feature").GetString());
        }
    }

    [Fact]
    public async Task Step_file_becomes_a_model_by_a_job_then_by_the_cache()
    {
        await using var cell = await ImportCell.StartAsync();
        // The model checks below show that medium gives a linear tessellation value of 0.8,
        // recorded in asset.extras.lin.
        var submit = await cell.PostAsync("/api/import/step?quality=medium", Plate);
        Assert.Equal(HttpStatusCode.Accepted, submit.StatusCode);
        var jobId = (await ImportCell.JsonAsync(submit)).GetProperty("jobId").GetString();

        // Any status other than "running" ends the poll, so a failure is reported by the next
        // assert instead of a timeout.
        var done = await cell.PollAsync($"/api/import/step/jobs/{jobId}", s => s.GetProperty("status").GetString() != "running");
        Assert.Equal("done", done.GetProperty("status").GetString());
        var url = done.GetProperty("url").GetString()!;
        Assert.StartsWith("/files/step-import/", url);
        var model = ImportCell.Gltf(await cell.Client.GetByteArrayAsync(url));
        // The first accessor holds the positions: four points give count 4, and the maxima match
        // Plate.
        var positions = model.GetProperty("accessors")[0];
        Assert.Equal(4, positions.GetProperty("count").GetInt32());
        Assert.Equal([10.0, 5.0, 2.5], positions.GetProperty("max").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Equal(0.8, model.GetProperty("asset").GetProperty("extras").GetProperty("lin").GetDouble());

        var again = await cell.PostAsync("/api/import/step?quality=medium", Plate);
        // The same bytes with the same quality answer 200 with the stored url instead of queuing a
        // job.
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Equal(url, (await ImportCell.JsonAsync(again)).GetProperty("url").GetString());
        // Other tessellation values are another model.
        Assert.Equal(HttpStatusCode.Accepted, (await cell.PostAsync("/api/import/step?lin=0.1&ang=0.2", Plate)).StatusCode);
    }

    [Theory]
    [InlineData("license_cap", 413, "cad_too_large_license")]
    [InlineData("config_cap", 413, "cad_limit_exceeded")]
    [InlineData("license_cap_streamed", 413, "cad_too_large_license")]
    [InlineData("empty", 422, null)]
    [InlineData("unknown_quality", 400, null)]
    [InlineData("unsafe_quality", 400, null)]
    [InlineData("not_step", 400, null)]
    [InlineData("rate_limit", 429, null)]
    public async Task Step_submit_limits(string rule, int status, string? code)
    {
        // Only the license_cap rows get an entitlement of 100 bytes; the others get 100,000, so in
        // config_cap only the 100-byte MaxUploadBytes setting refuses. rate_limit lowers the limit
        // to two submits a minute.
        await using var cell = await ImportCell.StartAsync(
            licenseBytes: rule.StartsWith("license_cap") ? 100 : 100_000,
            extraArgs: rule switch
            {
                "config_cap" => ["--StepImport:MaxUploadBytes=100"],
                "rate_limit" => ["--StepImport:RateLimitPerMinute=2"],
                _ => [],
            });
        // "empty" sends a zero-byte body and gets 422. "ultra" is an unknown quality, "../x" is an
        // unsafe one, and ext=.igs is not STEP, each giving 400. The streamed row has no
        // Content-Length, so the 413 shows the licence cap is applied to the bytes actually
        // received.
        HttpResponseMessage response = rule switch
        {
            "empty" => await cell.PostAsync("/api/import/step", ""),
            "unknown_quality" => await cell.PostAsync("/api/import/step?quality=ultra", Plate),
            "unsafe_quality" => await cell.PostAsync("/api/import/step?quality=../x", Plate),
            "not_step" => await cell.PostAsync("/api/import/step?ext=.igs", Plate),
            "license_cap_streamed" => await cell.Client.PostAsync("/api/import/step",
                new StreamContent(new NoLengthStream(Encoding.ASCII.GetBytes(Plate)))),
            "rate_limit" => await Third(cell),
            _ => await cell.PostAsync("/api/import/step", Plate),
        };
        Assert.Equal(status, (int)response.StatusCode);
        // Only the size rows carry a code, and their body reports requestedBytes and maxBytes.
        // Plate is ASCII, so its byte count equals Plate.Length, and maxBytes is 100 for both
        // caps.
        if (code is not null)
        {
            var body = await ImportCell.JsonAsync(response);
            Assert.Equal(code, body.GetProperty("errorCode").GetString());
            Assert.Equal(Plate.Length, body.GetProperty("requestedBytes").GetInt64());
            Assert.Equal(100, body.GetProperty("maxBytes").GetInt64());
        }

        // The first two submits may be accepted or served from the cache, but neither may be
        // refused with 429; the third is returned for the caller to check.
        static async Task<HttpResponseMessage> Third(ImportCell cell)
        {
            for (var i = 0; i < 2; i++)
                Assert.NotEqual(HttpStatusCode.TooManyRequests, (await cell.PostAsync("/api/import/step?quality=low", Plate)).StatusCode);
            return await cell.PostAsync("/api/import/step?quality=low", Plate);
        }
    }

    [Fact]
    public async Task Conversions_wait_for_the_throttle_and_a_cancelled_job_frees_it()
    {
        // With one conversion slot, and the hold file written before any submit, the first
        // conversion pauses while the second waits for the slot.
        await using var cell = await ImportCell.StartAsync(extraArgs: ["--StepImport:MaxConcurrentConversions=1"]);
        File.WriteAllText(cell.HoldFile, "hold");
        var first = (await ImportCell.JsonAsync(await cell.PostAsync("/api/import/step", Plate))).GetProperty("jobId").GetString();
        var second = (await ImportCell.JsonAsync(await cell.PostAsync("/api/import/step", Step((1, 1, 1), (2, 2, 2), (3, 1, 0)))))
            .GetProperty("jobId").GetString();

        // The first job reaches 50 percent and pauses there, while the second stays at 0 because
        // it has no slot.
        await cell.PollAsync($"/api/import/step/jobs/{first}", s => s.TryGetProperty("percent", out var p) && p.GetInt32() == 50);
        Assert.Equal(0, (await cell.GetJsonAsync($"/api/import/step/jobs/{second}")).GetProperty("percent").GetInt32());

        // Cancellation is visible at once: the next read, without polling, shows failed with
        // errorCode cancelled.
        Assert.Equal(HttpStatusCode.NoContent, (await cell.Client.DeleteAsync($"/api/import/step/jobs/{first}")).StatusCode);
        var cancelled = await cell.GetJsonAsync($"/api/import/step/jobs/{first}");
        Assert.Equal("failed", cancelled.GetProperty("status").GetString());
        Assert.Equal("cancelled", cancelled.GetProperty("errorCode").GetString());

        // The second job reaching 50 percent while the hold file still exists shows that
        // cancelling the first freed its slot; deleting the file lets it finish.
        await cell.PollAsync($"/api/import/step/jobs/{second}", s => s.TryGetProperty("percent", out var p) && p.GetInt32() == 50);
        File.Delete(cell.HoldFile);
        var done = await cell.PollAsync($"/api/import/step/jobs/{second}", s => s.GetProperty("status").GetString() != "running");
        Assert.Equal("done", done.GetProperty("status").GetString());
        // An unknown job id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await cell.Client.GetAsync("/api/import/step/jobs/nope")).StatusCode);
    }

    /// <summary>A body of unknown length: the client sends it chunked, so only the service sees its size.</summary>
    private sealed class NoLengthStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// StreamContent can report a length only for a seekable stream, so this override alone
        /// removes the Content-Length.
        /// </summary>
        public override bool CanSeek => false;
    }
}

/// <summary>The licensed entitlement a test host gets through LicenseService's entitlement seam (no key).</summary>
internal sealed class GrantedImportEntitlement(long bytes) : ILicenseEntitlementSource
{
    /// <summary>
    /// A local source: IsRemote is false, so LicenseService gets this entitlement without any key.
    /// </summary>
    public bool IsRemote => false;
    /// <summary>
    /// The byte count fills two positional fields; the Step_submit_limits rows show it acting as
    /// the upload cap.
    /// </summary>
    public LicenseEntitlement Current { get; } = new(LicenseState.LicensedLifetime, "lifetime", "test", null, 100, bytes, bytes, default, "test");
    /// <summary>
    /// Empty accessors drop every handler, so Changed is never raised and the entitlement never
    /// changes.
    /// </summary>
    public event Action? Changed { add { } remove { } }
}

/// <summary>
/// The import groups as Program registers and maps them (AddImport/MapImport) on a free loopback port, a
/// LicenseService with a granted entitlement, the converter stand-ins set as the converter paths.
/// </summary>
internal sealed class ImportCell : IAsyncDisposable
{
    /// <summary>
    /// Set in StartAsync; stopped and disposed in DisposeAsync.
    /// </summary>
    private WebApplication _app = null!;
    public string Root { get; private init; } = null!;
    public HttpClient Client { get; private set; } = null!;
    /// <summary>While this file exists the converter stand-ins hold the conversion.</summary>
    public string HoldFile => Path.Combine(Root, "hold");
    /// <summary>
    /// Lets tests resolve the services that AddImport registered.
    /// </summary>
    public T Service<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public static async Task<ImportCell> StartAsync(long licenseBytes = 100_000, string[]? extraArgs = null)
    {
        // Each cell gets its own temp root as content root, so caches, the licence store and the
        // hold file are not shared between cells.
        var cell = new ImportCell { Root = Directory.CreateTempSubdirectory("dalnebex-import-").FullName };
        // StubFiles.Find returns the path of StepConverter.py; two GetDirectoryName calls step up
        // to the folder that holds both the StepConverter and JtConverter folders.
        var stubs = Path.GetDirectoryName(Path.GetDirectoryName(StubFiles.Find("Servers", "StepConverter", "StepConverter.py")))!;
        // Environment variables are process-wide, so every converter run in this process sees this
        // hold path until DisposeAsync clears it.
        Environment.SetEnvironmentVariable("CONVERTER_STANDIN_HOLD", cell.HoldFile);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = cell.Root,
            Args = [$"--ConverterTools:ExtractRoot={Path.Combine(cell.Root, "tools")}",
                $"--StepImport:ConverterPath={Path.Combine(stubs, "StepConverter", "StepConverter.py")}",
                $"--JtImport:ConverterPath={Path.Combine(stubs, "JtConverter", "JtConverter.py")}", .. extraArgs ?? []],
        });
        // Port 0 makes the OS choose a free port; the actual address is read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        // Registered as a singleton so every import service resolves this licensed LicenseService;
        // its store lives under the cell's root.
        builder.Services.AddSingleton(_ => new LicenseService(new LicenseStore(NullLogger<LicenseStore>.Instance,
            directory: Path.Combine(cell.Root, "license")), NullLogger<LicenseService>.Instance, new GrantedImportEntitlement(licenseBytes)));
        // Services must be added before Build, and routes mapped after it, which is why AddImport
        // and MapImport sit on either side of Build.
        Program.AddImport(builder);
        var app = cell._app = builder.Build();
        Program.MapImport(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        cell.Client = new HttpClient { BaseAddress = new Uri(address) };
        return cell;
    }

    /// <summary>
    /// ASCII encoding makes the byte count equal to the string length; "" sends an empty body.
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string path, string body) => PostAsync(path, Encoding.ASCII.GetBytes(body));

    public Task<HttpResponseMessage> PostAsync(string path, byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return Client.PostAsync(path, content);
    }

    /// <summary>
    /// Asserts 200 first, so a poll through PollAsync fails at once on any other status instead of
    /// waiting for the deadline.
    /// </summary>
    public async Task<JsonElement> GetJsonAsync(string path)
    {
        var response = await Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await JsonAsync(response);
    }

    /// <summary>Polls a job until <paramref name="until"/> holds (deadline 20 s).</summary>
    public async Task<JsonElement> PollAsync(string path, Func<JsonElement, bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var state = await GetJsonAsync(path);
            if (until(state)) return state;
            Assert.True(DateTime.UtcNow < deadline, $"{path}: {state}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Returns the root without cloning; the JsonDocument is never disposed, so the element stays
    /// readable.
    /// </summary>
    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>The JSON chunk of a GLB (magic "glTF", version 2).</summary>
    public static JsonElement Gltf(byte[] glb)
    {
        // A GLB header holds the magic, version 2 at offset 4, the total length at 8, and the
        // first chunk's length at 12; the JSON text starts at offset 20.
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        return JsonDocument.Parse(glb.AsMemory(20, BitConverter.ToInt32(glb, 12))).RootElement;
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app stops, and the environment variable is cleared so
        // later hosts do not inherit this cell's hold path.
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Environment.SetEnvironmentVariable("CONVERTER_STANDIN_HOLD", null);
        // An IOException while deleting leaves the temp directory behind without failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
