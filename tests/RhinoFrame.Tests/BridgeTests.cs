/*
 * Exercises the RhinoFrame web panel's local HTTP bridge as the web app does, through a
 * RhinoFixture shared by the Rhino collection. Tests send requests with rhino.Send or a raw
 * HttpClient from rhino.Bridge, read the fragment the web view was opened with, and inspect the
 * live document's layers, files written beside it and scripts the web view ran. The document,
 * bridge and process environment are shared, so tests that change them compare against a snapshot
 * taken first or undo the change in finally.
 */
using System.Net;
using System.Text.Json;

namespace RhinoFrame.Tests;

/// <summary>The RhinoFrame command's web panel and its local bridge, called as the web app calls them.</summary>
[Collection("Rhino")]
public sealed class BridgeTests(RhinoFixture rhino)
{
    /// <summary>
    /// These ids must match layers in the fixture's document; DeletedSketch is expected to be
    /// reported as not found.
    /// </summary>
    private const string Walls = "2d9f8b6a-3e4c-4b5d-9caf-7f8e9dac1b23";
    private const string Glass = "3eaf9c7b-4f5d-4c6e-adb0-8a9fae0d2c34";
    private const string DeletedSketch = "5ac1be9d-6b7f-4e80-8fd2-ac1bca2f4e56";

    private string DocumentPath => Path.Combine(rhino.Folder, "Sample House.3dm");

    /// <summary>
    /// Keyed by layer id, so a before/after comparison catches any single layer left switched.
    /// </summary>
    private Dictionary<Guid, bool> Visibility() => rhino.Doc.Layers.ToDictionary(layer => layer.Id, layer => layer.IsVisible);

    [Fact]
    public void RhinoFramePointsTheWebViewAtTheWebAppWithTheBridge()
    {
        var url = rhino.WebView.Url!;

        // The bridge details travel in the fragment, which a browser keeps out of the request it
        // sends to the web app's server.
        Assert.StartsWith("http://localhost:5173/studio?rfShell=", url.AbsoluteUri);
        // The token is 32 lowercase hex digits; bridgeHost=rhino marks the in-Rhino web view, and
        // the browser case further down expects bridgeHost=browser.
        Assert.Matches("^#bridgePort=[0-9]+&bridgeToken=[0-9a-f]{32}&bridgeHost=rhino$", url.Fragment);
    }

    [Fact]
    public async Task BridgeAnswersHealthAndDocumentContext()
    {
        var (status, health) = await rhino.Send(HttpMethod.Get, "/health");
        Assert.Equal(200, status);
        Assert.True(health.GetProperty("ok").GetBoolean());

        var (_, context) = await rhino.Send(HttpMethod.Get, "/rhino/context");
        Assert.Equal("Rhino", context.GetProperty("host").GetString());
        Assert.Equal("8.0", context.GetProperty("hostVersion").GetString());
        Assert.Equal("Sample House.3dm", context.GetProperty("documentName").GetString());
        Assert.Equal(DocumentPath, context.GetProperty("documentPath").GetString());
        // The key is "file:" plus the lower-cased full path; history items at the save below must
        // carry the same key.
        Assert.Equal("file:" + DocumentPath.ToLowerInvariant(), context.GetProperty("documentKey").GetString());
    }

    [Fact]
    public async Task BridgeChecksOriginAndToken()
    {
        // A wrong token gives 401. Bridge() without an argument is expected to carry the right
        // token, so the 403 comes from the Origin header alone, and an allowed origin is echoed
        // back for CORS.
        using var wrongToken = rhino.Bridge("wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrongToken.GetAsync("/health")).StatusCode);

        using var foreign = rhino.Bridge();
        foreign.DefaultRequestHeaders.Add("Origin", "https://evil.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await foreign.GetAsync("/health")).StatusCode);

        using var webApp = rhino.Bridge();
        webApp.DefaultRequestHeaders.Add("Origin", "http://localhost:5173");
        using var response = await webApp.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("http://localhost:5173", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task LayersHaveFullPathsSortedWithoutDeleted()
    {
        var (status, body) = await rhino.Send(HttpMethod.Get, "/rhino/layers");

        Assert.Equal(200, status);
        var layers = body.GetProperty("layers").EnumerateArray().ToList();
        // Full paths join names with "::" and sort so each parent precedes its children. Deleted
        // layers are absent, and Glass at index 1 depends on this order.
        Assert.Equal(["Building", "Building::Glass", "Building::Walls", "Default", "Site"],
            layers.Select(layer => layer.GetProperty("fullPath").GetString()));
        var glass = layers[1];
        Assert.Equal(Glass, glass.GetProperty("id").GetString());
        Assert.Equal("#60A0E0", glass.GetProperty("color").GetString());
        // Hidden layers are still listed, with visible false.
        Assert.False(glass.GetProperty("visible").GetBoolean());
    }

    [Fact]
    public async Task CaptureIsTheViewportAtTwiceItsSizeAsPng()
    {
        var (status, body) = await rhino.Send(HttpMethod.Post, "/capture");

        Assert.Equal(200, status);
        // The data URL prefix is cut off before base64 decoding. Width, height and byteCount must
        // agree with the decoded PNG.
        var png = Convert.FromBase64String(body.GetProperty("dataUrl").GetString()!["data:image/png;base64,".Length..]);
        // 1600x900 is twice the 800x450 size the layer masks come back at below.
        Assert.Equal((1600, 900), RhinoFixture.PngSize(png));
        Assert.Equal(1600, body.GetProperty("width").GetInt32());
        Assert.Equal(900, body.GetProperty("height").GetInt32());
        Assert.Equal(png.Length, body.GetProperty("byteCount").GetInt32());
    }

    [Fact]
    public async Task LayerMasksComeInOrderAndVisibilityIsRestored()
    {
        var before = Visibility();

        // The masks must come back in the order the ids were sent.
        var (status, body) = await rhino.Send(HttpMethod.Post, "/layer-mask", new { layerIds = new[] { Glass, Walls } });

        Assert.Equal(200, status);
        var masks = body.GetProperty("masks").EnumerateArray().ToList();
        Assert.Equal([Glass, Walls], masks.Select(mask => mask.GetProperty("layerId").GetString()));
        Assert.All(masks, mask =>
        {
            Assert.Equal((800, 450), RhinoFixture.PngSize(Convert.FromBase64String(mask.GetProperty("pngBase64").GetString()!)));
            Assert.Equal(800, mask.GetProperty("width").GetInt32());
        });
        // Capturing switches layers on and off one by one, including Glass, which starts hidden;
        // afterwards every layer must be as before.
        Assert.Equal(before, Visibility());
    }

    [Theory]
    [InlineData("", "layerIds must contain at least one layer ID.")]
    [InlineData("walls", "Invalid layer ID: walls")]
    [InlineData(DeletedSketch, "Layer not found: " + DeletedSketch)]
    public async Task LayerMaskRequestErrorsAreBadRequests(string layerId, string message)
    {
        var before = Visibility();

        var (status, body) = await rhino.Send(HttpMethod.Post, "/layer-mask",
            new { layerIds = layerId.Length == 0 ? [] : new[] { Walls, layerId } });

        Assert.Equal(400, status);
        Assert.StartsWith(message, body.GetProperty("message").GetString());
        Assert.Equal(before, Visibility());
    }

    [Theory]
    [InlineData("/save-result", "render", "render.png")]
    [InlineData("/save-workflow-bundle", "Studio Flow", "Studio Flow.rhinoframe")]
    public async Task SavingWritesBesideTheDocument(string path, string fileName, string savedName)
    {
        // "AQID" is base64 for the bytes 1, 2, 3. The bridge adds .png or .rhinoframe and writes
        // into the document's folder; a body without dataBase64 must give 400.
        var (status, body) = await rhino.Send(HttpMethod.Post, path, new { fileName, dataBase64 = "AQID" });

        Assert.Equal(200, status);
        var savedPath = body.GetProperty("savedPath").GetString()!;
        Assert.Equal(Path.Combine(rhino.Folder, savedName), savedPath);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(savedPath));
        Assert.Equal(400, (await rhino.Send(HttpMethod.Post, path, new { fileName })).Status);
    }

    [Fact]
    public async Task HistoryIsKeptPerDocumentAndAccount()
    {
        // The account key here differs in case from the one queried below ("%40" is "@"), so the
        // lookup is expected to ignore case.
        object Item(string jobId, string accountKey) => new
        {
            jobId, fileName = jobId, dataBase64 = "AQID", providerLabel = "OpenAI", modelLabel = "GPT Image 2",
            aspectLabel = "16:9", inputMeta = "viewport", prompt = "a house", accountKey,
        };

        var (status, saved) = await rhino.Send(HttpMethod.Post, "/history", Item("job-me", "Me@Example.com"));
        Assert.Equal(200, status);
        Assert.Equal("Sample House.3dm", saved.GetProperty("item").GetProperty("documentName").GetString());
        Assert.Equal("file:" + DocumentPath.ToLowerInvariant(), saved.GetProperty("item").GetProperty("documentKey").GetString());
        await rhino.Send(HttpMethod.Post, "/history", Item("job-other", "other@example.com"));
        Assert.Equal(400, (await rhino.Send(HttpMethod.Post, "/history", new { jobId = "empty" })).Status);

        // Two items were saved, yet filtering by document and account returns only job-me, with
        // its data rebuilt as a PNG data URL. limit=1 without filters caps the list at one.
        var (_, mine) = await rhino.Send(HttpMethod.Get, "/history?scope=document&accountKey=me%40example.com&limit=5");
        var item = Assert.Single(mine.GetProperty("items").EnumerateArray());
        Assert.Equal("job-me", item.GetProperty("jobId").GetString());
        Assert.Equal("data:image/png;base64,AQID", item.GetProperty("dataUrl").GetString());
        Assert.Single((await rhino.Send(HttpMethod.Get, "/history?limit=1")).Body.GetProperty("items").EnumerateArray());

        // The account-scoped delete removes job-me; the document-scoped one then removes the
        // remaining job-other.
        Assert.Equal(1, (await rhino.Send(HttpMethod.Delete, "/history?scope=document&accountKey=me%40example.com")).Body.GetProperty("deleted").GetInt32());
        Assert.Equal(1, (await rhino.Send(HttpMethod.Delete, "/history?scope=document")).Body.GetProperty("deleted").GetInt32());
    }

    [Fact]
    public async Task OpenBrowserOpensTheUrlWithTheBridgeFragment()
    {
        // A fake xdg-open placed first on PATH appends each URL it receives to opened.txt. The
        // bridge opens the browser in the background, so the file is polled with Eventually.
        var folder = Directory.CreateDirectory(Path.Combine(rhino.Folder, "browser")).FullName;
        var xdgOpen = Path.Combine(folder, "xdg-open");
        await File.WriteAllTextAsync(xdgOpen, "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened.txt\"\n");
        File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            var (status, _) = await rhino.Send(HttpMethod.Post, "/open-browser", new { url = "https://app.example/studio" });
            Assert.Equal(200, status);
            Assert.Equal(400, (await rhino.Send(HttpMethod.Post, "/open-browser", new { url = " " })).Status);

            var opened = await RhinoFixture.Eventually(() => File.Exists(Path.Combine(folder, "opened.txt"))
                ? File.ReadAllText(Path.Combine(folder, "opened.txt")) : null);
            // The bridge appends its own port and token, with bridgeHost=browser; echo adds the
            // trailing newline. A blank URL must give 400.
            Assert.Equal(
                $"https://app.example/studio#bridgePort={rhino.Fragment("bridgePort")}&bridgeToken={rhino.Fragment("bridgeToken")}&bridgeHost=browser\n",
                opened);
        }
        finally
        {
            // PATH is restored even if an assertion fails, since the process environment is shared
            // with the other tests.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// Simulates the page posting a bridge request through the web view's message channel. The
    /// panel answers by running a script that calls window.__rhinoFrameHandleNativeBridgeResponse;
    /// the script is found by the request id, its call prefix and two trailing characters are cut
    /// off, and the rest is a JSON string holding the response JSON.
    /// </summary>
    private async Task<JsonElement> Relay(string id, string token, string path)
    {
        var webView = rhino.WebView;
        webView.PostMessageFromPage(JsonSerializer.Serialize(new { type = "rhinoframe:bridge-request", id, token, path }));
        var script = await RhinoFixture.Eventually(() => webView.ExecutedScripts.FirstOrDefault(item => item.Contains(id)));
        Assert.StartsWith("window.__rhinoFrameHandleNativeBridgeResponse?.(", script);
        var payload = JsonSerializer.Deserialize<string>(script["window.__rhinoFrameHandleNativeBridgeResponse?.(".Length..^2])!;
        return JsonDocument.Parse(payload).RootElement;
    }

    [Fact]
    public async Task NativeRelayForwardsPageMessagesToTheBridge()
    {
        // The relayed response carries the HTTP status and the body as a string, which is parsed
        // again below.
        var response = await Relay("relay-ok", rhino.Fragment("bridgeToken"), "/rhino/context");

        Assert.Equal(200, response.GetProperty("status").GetInt32());
        using var body = JsonDocument.Parse(response.GetProperty("body").GetString()!);
        Assert.Equal("Sample House.3dm", body.RootElement.GetProperty("documentName").GetString());
    }

    [Fact]
    public async Task NativeRelayRefusesWrongTokenAndForeignPath()
    {
        Assert.Equal(401, (await Relay("relay-token", "wrong", "/health")).GetProperty("status").GetInt32());
        // A wrong token gives 401. A path starting with "//" would read as a URL to another host,
        // so the relay must refuse it with 400.
        Assert.Equal(400, (await Relay("relay-path", rhino.Fragment("bridgeToken"), "//evil.example/health")).GetProperty("status").GetInt32());
    }
}
