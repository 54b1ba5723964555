/*
 * Exercises the gateway's SimReady USD endpoints over HTTP: the dataset index, thumbnails, USD→GLB
 * conversion jobs, job status, GLB download and the cached result of a repeated conversion. One
 * Library fixture, shared by every test in the class, publishes a fixed set of files into
 * SimReadyHubStandIn and starts a GatewayHost pointed at that hub, at the one dataset@commit pair,
 * at a converter path and at a rate limit of 100 per minute. Tests reach the gateway only through
 * lib.Host.Client, and they wait on asynchronous state with PollAsync, which re-reads a JSON
 * endpoint until a predicate holds or 20 seconds pass. Because the hub is shared, the queue test
 * pauses it with Hold and must Release it in a finally block.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Api;
using dalnebex.Connect.Core;
using dalnebex.Stubs.Servers.SimReady;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Cad;

/// <summary>
/// The composed gateway's SimReady library and USD→GLB jobs against the dataset hub stand-in
/// (stubs/Servers/SimReady) and the converter stand-in (stubs/Servers/UsdConverter, named by UsdImport:ConverterPath).
/// </summary>
[Collection(GatewayCollection.Name)]
public sealed class SimReadyUsdTests : IClassFixture<SimReadyUsdTests.Library>
{
    /// <summary>
    /// Every convert body and thumbnail URL uses this dataset and commit, which are the only ones
    /// the fixture publishes and the gateway is configured with.
    /// </summary>
    private const string Dataset = "acme/parts";
    private const string Commit = "abc1234";
    private readonly Library lib;

    public SimReadyUsdTests(Library lib) => this.lib = lib;

    [Fact]
    public async Task Index_lists_the_usd_files_and_thumbnails_come_from_beside_them()
    {
        // Polled until the body has an entries array, so the test does not rely on the index being
        // complete at the first request.
        var index = await PollAsync("/api/usd/simready/index", d => d.TryGetProperty("entries", out _));
        var assets = index.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("asset").GetString()).Order().ToArray();
        // Only the published .usda files are listed: README.md and the PNG under .thumbs are not,
        // and props/empty.usda is listed although it holds no mesh. Order() sorts the names so the
        // comparison does not depend on the server's order.
        Assert.Equal(["props/box.usda", "props/empty.usda", "props/pyramid.usda", "props/wedge.usda", "sign.usda"], assets);
        Assert.True(index.GetProperty("ready").GetBoolean());

        // Esc turns "acme/parts" into "acme%2Fparts" and keeps "props/box.usda" as a single path
        // segment, so the route sees dataset, commit and asset as three values.
        var thumb = await lib.Host.Client.GetAsync($"/api/usd/simready/{Esc(Dataset)}/{Commit}/{Esc("props/box.usda")}/thumbnail");
        Assert.Equal(HttpStatusCode.OK, thumb.StatusCode);
        Assert.Equal("image/png", thumb.Content.Headers.ContentType?.MediaType);
        // The bytes must equal what the fixture published at props/.thumbs/256x256/box.usda.png,
        // which means the thumbnail is looked up beside the asset, in .thumbs/256x256, under the
        // asset name plus ".png".
        Assert.Equal(Library.Png("box"), await thumb.Content.ReadAsByteArrayAsync());
        // A successful thumbnail is marked immutable; the refusal case in the theory expects
        // no-store instead.
        Assert.Contains("immutable", thumb.Headers.CacheControl?.ToString());
    }

    [Fact]
    public async Task Convert_runs_as_a_job_whose_glb_is_computed_from_the_usd_and_is_then_cached()
    {
        var submit = await Convert("props/box.usda");
        // The response body is passed as the failure message, so a refusal shows its code instead
        // of only a wrong status.
        Assert.True(submit.StatusCode == HttpStatusCode.Accepted, await submit.Content.ReadAsStringAsync());
        var jobId = (await Json(submit)).GetProperty("jobId").GetString();
        // Both Completed and Error end the poll, so a failed job is reported by the next assert
        // with its status body, not by a 20-second timeout.
        var status = await PollAsync($"/api/usd/simready/jobs/{jobId}", d => d.GetProperty("status").GetString() is "Completed" or "Error");
        Assert.True(status.GetProperty("status").GetString() == "Completed", status.ToString());
        Assert.Equal("props/box.usda", status.GetProperty("attribution").GetProperty("title").GetString());

        var glb = await lib.Host.Client.GetByteArrayAsync($"/api/usd/simready/jobs/{jobId}/glb");
        var accessor = GlbPositions(glb);
        // The box mesh has five points, (0,0,0), (2,0,0), (2,1,0), (0,1,0) and (1,0.5,3), so count
        // 5, the per-axis minimum (0,0,0) and the maximum x 2, y 1, z 3 prove that the GLB
        // positions come from the USD points.
        Assert.Equal(5, accessor.GetProperty("count").GetInt32());
        Assert.Equal([0.0, 0.0, 0.0], accessor.GetProperty("min").EnumerateArray().Select(v => v.GetDouble()));
        Assert.Equal([2.0, 1.0, 3.0], accessor.GetProperty("max").EnumerateArray().Select(v => v.GetDouble()));

        // Converting the same asset again starts no job: the answer has status "done", cacheHit
        // true and the same url as the finished job, and that url serves identical bytes.
        var again = await Json(await Convert("props/box.usda"));
        Assert.True(again.TryGetProperty("status", out var st) && st.GetString() == "done", again.ToString());
        Assert.True(again.GetProperty("cacheHit").GetBoolean());
        Assert.Equal(status.GetProperty("url").GetString(), again.GetProperty("url").GetString());
        Assert.Equal(glb, await lib.Host.Client.GetByteArrayAsync(again.GetProperty("url").GetString()));
    }

    [Fact]
    public async Task Queued_jobs_are_bounded_and_a_cancelled_job_ends_cancelled()
    {
        // The test relies on Hold keeping the submitted jobs from finishing until Release, so all
        // four remain queued while the bound is checked.
        lib.Hub.Hold();
        var jobs = new List<string>();
        try
        {
            // A missing asset still gets a job id at submit; its absence only shows when the job
            // runs, as the "job" row for props/absent.usda shows.
            foreach (var asset in new[] { "props/pyramid.usda", "props/wedge.usda", "sign.usda", "props/missing-1.usda" })
                jobs.Add((await Json(await Convert(asset))).GetProperty("jobId").GetString()!);
            // With these four jobs unfinished, a fifth submit is refused with 429 and the code
            // queue_full.
            var full = await Convert("props/missing-2.usda");
            Assert.Equal(HttpStatusCode.TooManyRequests, full.StatusCode);
            Assert.Equal("queue_full", (await Json(full)).GetProperty("code").GetString());

            // The GLB of an unfinished job answers 409 Conflict.
            Assert.Equal(HttpStatusCode.Conflict, (await lib.Host.Client.GetAsync($"/api/usd/simready/jobs/{jobs[0]}/glb")).StatusCode);
            foreach (var job in jobs)
                Assert.Equal(HttpStatusCode.NoContent, (await lib.Host.Client.DeleteAsync($"/api/usd/simready/jobs/{job}")).StatusCode);
            foreach (var job in jobs)
            {
                // Cancellation is polled for because a DELETE answers 204 before the job ends;
                // each job must end as Error with code "cancelled".
                var end = await PollAsync($"/api/usd/simready/jobs/{job}", d => d.GetProperty("status").GetString() == "Error");
                Assert.Equal("cancelled", end.GetProperty("code").GetString());
            }
        }
        finally
        {
            // Released in finally so a failing assert does not leave the shared hub held for the
            // other tests.
            lib.Hub.Release();
        }
    }

    /// <summary>Refusals: wrong ids, an asset the hub lacks, a file the converter cannot read, unknown jobs, missing thumbnails.</summary>
    [Theory]
    [InlineData("convert", "../box.usda", 400, "invalid_name")]
    [InlineData("job", "props/absent.usda", 404, "not_found")]
    [InlineData("job", "props/empty.usda", 500, "conversion_failed")]
    [InlineData("status", "0123456789abcdef", 404, null)]
    [InlineData("thumbnail", "sign.usda", 404, "not_found")]
    public async Task Refusals_carry_a_status_and_a_code(string step, string asset, int httpCode, string? code)
    {
        // "convert" checks the submit response itself, "job" checks the failed job's recorded
        // httpCode and code, "status" asks for an unknown job id, and "thumbnail" asks for a
        // thumbnail that was never published. "../box.usda" is refused at submit as invalid_name,
        // while props/empty.usda has an Xform with no Mesh and fails as conversion_failed with
        // 500.
        switch (step)
        {
            case "convert":
            {
                var response = await Convert(asset);
                Assert.Equal(httpCode, (int)response.StatusCode);
                Assert.Equal(code, (await Json(response)).GetProperty("code").GetString());
                break;
            }
            case "job":
            {
                var jobId = (await Json(await Convert(asset))).GetProperty("jobId").GetString();
                var end = await PollAsync($"/api/usd/simready/jobs/{jobId}", d => d.GetProperty("status").GetString() is "Completed" or "Error");
                Assert.Equal("Error", end.GetProperty("status").GetString());
                Assert.Equal(httpCode, end.GetProperty("httpCode").GetInt32());
                Assert.Equal(code, end.GetProperty("code").GetString());
                break;
            }
            case "status":
                // This row's code is null, so only the status is checked and the body is not
                // parsed.
                Assert.Equal(httpCode, (int)(await lib.Host.Client.GetAsync($"/api/usd/simready/jobs/{asset}")).StatusCode);
                break;
            case "thumbnail":
            {
                var response = await lib.Host.Client.GetAsync($"/api/usd/simready/{Esc(Dataset)}/{Commit}/{Esc(asset)}/thumbnail");
                Assert.Equal(httpCode, (int)response.StatusCode);
                Assert.Equal(code, (await Json(response)).GetProperty("code").GetString());
                // Refusals must not be cached, unlike the immutable successful thumbnail.
                Assert.Contains("no-store", response.Headers.CacheControl?.ToString());
                break;
            }
        }
    }

    [Fact]
    public void The_convert_rate_counts_every_admitted_call_within_a_minute()
    {
        // The limiter is tested directly, with no host: with a limit of 2, the third call in the
        // same minute is refused. The fixture sets 100 so the HTTP tests stay under the limit.
        var limiter = new SimReadyRateLimiter(new UsdImportOptions { RateLimitPerMinute = 2 });
        Assert.Equal([true, true, false], new[] { limiter.TryAcquire(), limiter.TryAcquire(), limiter.TryAcquire() });
    }

    /// <summary>
    /// Returns the raw response so callers can check refused status codes as well as read the job
    /// id.
    /// </summary>
    private Task<HttpResponseMessage> Convert(string asset) =>
        lib.Host.Client.PostAsJsonAsync("/api/usd/simready/convert", new { dataset = Dataset, commit = Commit, asset });

    /// <summary>
    /// Unlike ImportCell.PollAsync, this accepts any status code and parses the body, so refusal
    /// bodies can be polled; the deadline is checked only after a non-matching read, so the failure
    /// message holds the last body.
    /// </summary>
    private async Task<JsonElement> PollAsync(string path, Func<JsonElement, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var body = await Json(await lib.Host.Client.GetAsync(path));
            if (done(body)) return body;
            Assert.True(DateTime.UtcNow < deadline, $"{path} did not finish: {body}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Clone makes the element independent of the JsonDocument, so it stays usable after the
    /// response is read.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();

    private static string Esc(string s) => Uri.EscapeDataString(s);

    /// <summary>The POSITION accessor of the GLB's first mesh (checks the GLB header and JSON chunk on the way).</summary>
    private static JsonElement GlbPositions(byte[] glb)
    {
        // A GLB opens with a 12-byte header, read little-endian: the magic, version 2 and the
        // total file length, which must equal the array length.
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(4)));
        Assert.Equal((uint)glb.Length, BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(8)));
        // The first chunk is taken as JSON: its length sits at offset 12 and its type at 16 (not
        // checked), so the JSON text starts at offset 20.
        var jsonLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(12));
        var gltf = JsonDocument.Parse(glb.AsMemory(20, jsonLength)).RootElement;
        // POSITION holds the index of an accessor; that accessor's count, min and max describe the
        // mesh's points.
        var position = gltf.GetProperty("meshes")[0].GetProperty("primitives")[0].GetProperty("attributes").GetProperty("POSITION").GetInt32();
        return gltf.GetProperty("accessors")[position].Clone();
    }

    /// <summary>The hub stand-in with one dataset, and the gateway pointed at it and at the converter stand-in.</summary>
    public sealed class Library : IAsyncLifetime
    {
        /// <summary>
        /// Set in InitializeAsync; null! only silences the nullable warning until then.
        /// </summary>
        public SimReadyHubStandIn Hub { get; private set; } = null!;
        internal GatewayHost Host { get; private set; } = null!;

        /// <summary>
        /// The PNG signature followed by the ASCII name, so each thumbnail is distinct and can be
        /// compared byte for byte.
        /// </summary>
        public static byte[] Png(string name) => [0x89, .. "PNG\r\n\u001a\n"u8.ToArray(), .. Encoding.ASCII.GetBytes(name)];

        /// <summary>
        /// A minimal USDA text with one Xform "Part" holding one Mesh "Body"; counts gives the
        /// vertices per face, and indices must hold exactly their sum.
        /// </summary>
        private static byte[] Mesh(string points, string counts, string indices) => Encoding.UTF8.GetBytes(
            $"#usda 1.0\ndef Xform \"Part\" {{\n  def Mesh \"Body\" {{\n    int[] faceVertexCounts = [{counts}]\n" +
            $"    int[] faceVertexIndices = [{indices}]\n    point3f[] points = [{points}]\n  }}\n}}\n");

        public async Task InitializeAsync()
        {
            Hub = await SimReadyHubStandIn.StartAsync();
            // Counts "4, 3" are one quad and one triangle, which gives the seven indices: a base
            // at z 0 and a triangle up to the apex (1, 0.5, 3).
            Hub.Publish(Dataset, Commit, "props/box.usda", Mesh("(0, 0, 0), (2, 0, 0), (2, 1, 0), (0, 1, 0), (1, 0.5, 3)", "4, 3", "0, 1, 2, 3, 0, 2, 4"));
            Hub.Publish(Dataset, Commit, "props/.thumbs/256x256/box.usda.png", Png("box"));
            Hub.Publish(Dataset, Commit, "props/pyramid.usda", Mesh("(0, 0, 0), (1, 0, 0), (0, 1, 0), (0, 0, 1)", "3, 3", "0, 1, 2, 0, 1, 3"));
            Hub.Publish(Dataset, Commit, "props/wedge.usda", Mesh("(0, 0, 0), (4, 0, 0), (0, 2, 0)", "3", "0, 1, 2"));
            // Has no Mesh prim, which drives the conversion_failed row.
            Hub.Publish(Dataset, Commit, "props/empty.usda", Encoding.UTF8.GetBytes("#usda 1.0\ndef Xform \"Nothing\" {\n}\n"));
            Hub.Publish(Dataset, Commit, "sign.usda", Mesh("(0, 0, 0), (1, 0, 0), (1, 1, 0)", "3", "0, 1, 2"));
            // A file that is not USD, which the index must leave out.
            Hub.Publish(Dataset, Commit, "README.md", "# parts"u8.ToArray());
            // The dataset is pinned as dataset@commit, and the converter path is resolved with
            // StubFiles.Find.
            Host = await GatewayHost.StartAsync(extraArgs:
            [
                "--UsdImport:HubUrl=" + Hub.BaseUri,
                $"--UsdImport:SimReadyDatasets={Dataset}@{Commit}",
                "--UsdImport:ConverterPath=" + StubFiles.Find("Servers", "UsdConverter", "UsdConverter"),
                "--UsdImport:RateLimitPerMinute=100",
            ]);
        }

        /// <summary>
        /// Release comes first so no test leaves the hub held at shutdown; the gateway is disposed
        /// before the hub it calls.
        /// </summary>
        public async Task DisposeAsync()
        {
            Hub.Release();
            await Host.DisposeAsync();
            await Hub.DisposeAsync();
        }

    }
}
