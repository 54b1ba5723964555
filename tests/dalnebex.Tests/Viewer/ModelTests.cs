using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using dalnebex.Connect.Core;
using Xunit;

namespace dalnebex.Tests.Core;

/// <summary>
/// Models (ModelEndpoints, ModelStore): upload, list, download of a model file through the composed
/// host, activation of the profile bound to the model and the viewers on <c>/ws</c> told; then the rules: revisions
/// count per file, names are sanitised into the models folder, an upload without a bound profile activates nothing.
/// </summary>
[Collection(GatewayCollection.Name)]
public class ModelTests
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The status and body go into the failure message, so a refused request shows the
        // gateway's reason.
        Assert.True(response.IsSuccessStatusCode, response.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task Model_upload_list_download_activates_the_bound_profile_and_tells_viewers()
    {
        await using var host = await GatewayHost.StartAsync();
        await using var viewer = await Viewer.ConnectAsync(host.Client.BaseAddress!, "v1");
        await ReadAsync(await host.Client.PostAsync("/api/interfaces", Json("""{"id":"udp1","type":"udp","enabled":false}""")));
        await ReadAsync(await host.Client.PostAsync("/api/profiles", Json("""{"name":"line-a","model":"Plant.dalnebex"}""")));
        await ReadAsync(await host.Client.PostAsync("/api/profiles", Json("""{"name":"other","model":"other.dalnebex"}""")));
        // Activating "other" first makes the later switch to line-a observable as an effect of the
        // upload.
        await ReadAsync(await host.Client.PostAsync("/api/profiles/other/activate", null));
        Assert.Equal("other", host.Service<ConfigStore>().Config.ActiveProfile);

        var content = Encoding.UTF8.GetBytes("glTF scene bytes " + Guid.NewGuid());
        // The name comes from the query. Profile line-a is bound to this model name, so the upload
        // activates it.
        var uploaded = await ReadAsync(await host.Client.PostAsync("/model?name=Plant.dalnebex", new ByteArrayContent(content)));
        Assert.Equal("private-models/Plant.dalnebex", uploaded.GetProperty("url").GetString());
        Assert.Equal("/files/private-models/Plant.dalnebex", uploaded.GetProperty("fullUrl").GetString());
        // The revision comes back as a string, starting at "1" for a new file.
        Assert.Equal("1", uploaded.GetProperty("revision").GetString());
        Assert.Equal("line-a", uploaded.GetProperty("activatedProfile").GetString());
        Assert.Equal("line-a", host.Service<ConfigStore>().Config.ActiveProfile);

        // Viewers connected on /ws are told of the new model and its revision.
        var changed = await viewer.NextAsync("model.changed");
        Assert.Equal("Plant.dalnebex", (string)changed["model"]!);
        Assert.Equal("private-models/Plant.dalnebex", (string)changed["url"]!);
        Assert.Equal("1", (string)changed["revision"]!);

        Assert.Equal("private-models/Plant.dalnebex", (await ReadAsync(await host.Client.GetAsync("/model"))).GetProperty("url").GetString());
        var listed = Assert.Single((await ReadAsync(await host.Client.GetAsync("/models"))).GetProperty("models").EnumerateArray());
        Assert.Equal("Plant.dalnebex", listed.GetProperty("name").GetString());
        Assert.Equal(content, await host.Client.GetByteArrayAsync("/files/private-models/Plant.dalnebex"));
    }

    [Fact]
    public async Task Model_revisions_names_and_unbound_uploads()
    {
        await using var host = await GatewayHost.StartAsync();

        // A form upload names the file itself; a second upload of the same file is its next revision.
        for (var revision = 1; revision <= 2; revision++)
        {
            // The part named "file" carries the file name, so no query name or header is needed.
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("r" + revision)), "file", "cell.dalnebex" } };
            var answer = await ReadAsync(await host.Client.PostAsync("/model", form));
            Assert.Equal(revision.ToString(), answer.GetProperty("revision").GetString());
            // No profile is bound to cell.dalnebex, so no upload of it activates anything.
            Assert.Equal(JsonValueKind.Null, answer.GetProperty("activatedProfile").ValueKind);
        }
        // The second revision replaces the stored content rather than adding a file.
        Assert.Equal("r2", await host.Client.GetStringAsync("/files/private-models/cell.dalnebex"));

        // A name is reduced to a file name inside the models folder, with the model extension; the header names it too.
        var escaped = await ReadAsync(await host.Client.PostAsync("/model?name=" + Uri.EscapeDataString("../../evil"), new ByteArrayContent([1])));
        Assert.Equal("evil.dalnebex", escaped.GetProperty("name").GetString());
        var byHeader = new HttpRequestMessage(HttpMethod.Post, "/model") { Content = new ByteArrayContent([2]) };
        // The X-File-Name header names the model, and the extension is added because the name has
        // none.
        byHeader.Headers.Add("X-File-Name", "press");
        Assert.Equal("press.dalnebex", (await ReadAsync(await host.Client.SendAsync(byHeader))).GetProperty("name").GetString());
        var models = host.Service<ModelStore>();
        Assert.True(File.Exists(Path.Combine(models.ModelsDir!, "evil.dalnebex")));
        Assert.Equal(["cell.dalnebex", "evil.dalnebex", "press.dalnebex"],
            (await ReadAsync(await host.Client.GetAsync("/models"))).GetProperty("models").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        // The most recent upload is the active model; a form without a file is refused.
        Assert.Equal("private-models/press.dalnebex", models.GetActiveModelUrl());
        // A form whose only part is not a file is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync("/model", new MultipartFormDataContent { { new StringContent("x"), "note" } })).StatusCode);
    }
}
