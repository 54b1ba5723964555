/*
 * Exercises the licence-gated JT import endpoint through ImportCell: a submit answers 202 with a
 * job id, the job is polled until it leaves running, and its result is a URL under
 * /files/jt-import/ serving a glTF binary whose first accessor holds the positions. Jt builds the
 * input as an 80-byte ASCII header followed by each vertex as three floats. Submitting the same
 * bytes with the same options again answers 200 with the cached URL, while a different up axis
 * starts a new job. The theory covers upload caps (413 with family and byte counts), bad query
 * values (400) and jobs that end in an error.
 */
using System.Net;
using System.Text;
using dalnebex.Connect.Api;
using dalnebex.Tests.Core;
using Xunit;

namespace dalnebex.Tests.Cad;

/// <summary>JT import (/api/import/jt) behind the licence gate, against the JtConverter stand-in (refusal by the
/// composed host: <see cref="StepImportTests"/>).</summary>
[Collection(GatewayCollection.Name)]
public sealed class JtImportTests
{
    internal static byte[] Jt(params (float X, float Y, float Z)[] vertices)
    {
        // The header text is padded with spaces to 80 bytes.
        var data = new List<byte>(Encoding.ASCII.GetBytes("Version 9.5 JT".PadRight(80)));
        foreach (var (x, y, z) in vertices)
            data.AddRange(BitConverter.GetBytes(x).Concat(BitConverter.GetBytes(y)).Concat(BitConverter.GetBytes(z)));
        return data.ToArray();
    }

    /// <summary>
    /// Extents are 0..4 in X, 0..2 in Y and 0..3 in Z.
    /// </summary>
    private static readonly byte[] Bracket = Jt((0, 0, 0), (4, 0, 0), (4, 2, 0), (0, 2, 3));

    [Fact]
    public async Task Jt_file_becomes_a_glb_by_a_job_then_by_the_cache()
    {
        await using var cell = await ImportCell.StartAsync();
        var submit = await cell.PostAsync("/api/import/jt?lod=fine&up=z", Bracket);
        Assert.Equal(HttpStatusCode.Accepted, submit.StatusCode);
        var jobId = (await ImportCell.JsonAsync(submit)).GetProperty("jobId").GetString();

        var done = await cell.PollAsync($"/api/import/jt/jobs/{jobId}", s => s.GetProperty("status").GetString() != "running");
        Assert.Equal("done", done.GetProperty("status").GetString());
        var url = done.GetProperty("result").GetString()!;
        Assert.StartsWith("/files/jt-import/", url);
        // The first accessor holds the positions, one per input vertex.
        var positions = ImportCell.Gltf(await cell.Client.GetByteArrayAsync(url)).GetProperty("accessors")[0];
        Assert.Equal(4, positions.GetProperty("count").GetInt32());
        // Z-up source: its height (3) is glTF's Y.
        Assert.Equal([4.0, 3.0, 0.0], positions.GetProperty("max").EnumerateArray().Select(v => v.GetDouble()));

        var again = await cell.PostAsync("/api/import/jt?lod=fine&up=z", Bracket);
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Equal(url, (await ImportCell.JsonAsync(again)).GetProperty("result").GetString());
        // The same bytes with up=y miss the cache and start a new job.
        Assert.Equal(HttpStatusCode.Accepted, (await cell.PostAsync("/api/import/jt?lod=fine&up=y", Bracket)).StatusCode);
    }

    [Theory]
    [InlineData("license_cap", 413, ErrorFamily.LicenseCap)]
    [InlineData("config_cap", 413, ErrorFamily.ConfigCap)]
    [InlineData("bad_lod", 400, null)]
    [InlineData("bad_up", 400, null)]
    [InlineData("not_jt", 200, "error")]
    [InlineData("cancel", 200, "error")]
    public async Task Jt_submit_limits_and_job_ends(string rule, int status, string? expected)
    {
        // Bracket's 128 bytes exceed the 100-byte licence cap in one case and the 100-byte
        // configured MaxUploadBytes in the other.
        await using var cell = await ImportCell.StartAsync(licenseBytes: rule == "license_cap" ? 100 : 100_000,
            extraArgs: rule == "config_cap" ? ["--JtImport:MaxUploadBytes=100"] : []);
        // The cancel case writes the cell's HoldFile before submitting.
        if (rule == "cancel") File.WriteAllText(cell.HoldFile, "hold");
        var response = await cell.PostAsync(rule switch
        {
            "bad_lod" => "/api/import/jt?lod=ultra",
            "bad_up" => "/api/import/jt?up=x",
            _ => "/api/import/jt",
        }, rule == "not_jt" ? Encoding.ASCII.GetBytes(StepImportTests.Plate) : Bracket);
        if (status == 200)
        {
            // A job that ends in an error: the converter refuses the file, or the job is cancelled while it runs.
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var job = $"/api/import/jt/jobs/{(await ImportCell.JsonAsync(response)).GetProperty("jobId").GetString()}";
            if (rule == "cancel")
            {
                // Reads the job straight from JtConversionService, whose id is the last path
                // segment, and waits until it reports running at 50 percent before cancelling.
                await cell.PollAsync(job, _ => cell.Service<JtConversionService>().TryGetJob(job.Split('/')[^1], out var j)
                                               && j!.Snapshot() is { Status: "running", Percent: 50 });
                // Deleting a running job answers 204, and the job then ends as an error with code
                // cancelled.
                Assert.Equal(HttpStatusCode.NoContent, (await cell.Client.DeleteAsync(job)).StatusCode);
            }
            var end = await cell.PollAsync(job, s => s.GetProperty("status").GetString() != "running");
            Assert.Equal(expected, end.GetProperty("status").GetString());
            Assert.Equal(rule == "cancel" ? "cancelled" : "conversion_failed", end.GetProperty("errorCode").GetString());
            if (rule == "not_jt") Assert.Contains("not a JT file", end.GetProperty("message").GetString());
            return;
        }
        Assert.Equal(status, (int)response.StatusCode);
        if (expected is not null)
        {
            var body = await ImportCell.JsonAsync(response);
            Assert.Equal(expected, body.GetProperty("family").GetString());
            // Both caps report a 100-byte limit against the 128 requested bytes.
            Assert.Equal(100, body.GetProperty("limitBytes").GetInt64());
            Assert.Equal(Bracket.Length, body.GetProperty("requestedBytes").GetInt64());
        }
    }
}
