/*
 * Tests for the plug-in's core services that run without Rhino: the on-disk render history store,
 * layer path building, bridge URI building, panel startup state, provider and model choice, the
 * HTTP API client and layer mask capture. Each test class builds its subject directly and feeds it
 * literal records. The API client gets an HttpClient over a recording handler that returns one
 * fixed status and body. Mask capture gets an adapter that logs its calls and then fails. Only the
 * history tests touch the file system, each in its own temporary folder that is removed on
 * dispose.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using RhinoFrame.Plugin.Core;

namespace RhinoFrame.Tests;

public sealed class LocalRenderHistoryStoreTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test, since xUnit builds a new instance of the class for each
    /// test; Dispose deletes it along with everything the store wrote.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rf-history-").FullName;
    private readonly LocalRenderHistoryStore _store;

    public LocalRenderHistoryStoreTests() => _store = new LocalRenderHistoryStore(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Only the job id and the two scope keys vary. The path-like file name and the three-byte
    /// image stay fixed, so the first test can check how the name is rewritten and how the bytes
    /// come back.
    /// </summary>
    private static SaveRenderHistoryRequest Request(string jobId, string? documentKey = null, string? accountKey = null) =>
        new(jobId, "a/b.png", Convert.ToBase64String([1, 2, 3]), "OpenAI", "GPT", "1:1", "meta", "prompt",
            DocumentKey: documentKey, AccountKey: accountKey);

    [Fact]
    public async Task SavedItemIsListedWithItsImage()
    {
        var saved = await _store.SaveAsync(Request("job-1"));

        var item = Assert.Single(_store.List());
        Assert.Equal(saved.Id, item.Id);
        // The slash in "a/b.png" comes back as a dash, and the data URL holds the base64 of the
        // bytes 1, 2, 3 with a PNG media type.
        Assert.Equal("a-b.png", item.FileName);
        Assert.Equal("data:image/png;base64,AQID", item.DataUrl);
    }

    [Fact]
    public async Task ListAndClearAreScopedByDocumentAndAccount()
    {
        // This account key has spaces and mixed case, so the account-scoped list below only
        // matches it if account keys are trimmed and compared without regard to case.
        await _store.SaveAsync(Request("doc-a", "file:a", " Me@Example.com "));
        await _store.SaveAsync(Request("doc-b", "file:b", "me@example.com"));
        await _store.SaveAsync(Request("other", "file:a", "other@example.com"));

        // Lists run newest first, because "other" was saved last. "FILE:A" matches "file:a", so
        // document keys ignore case too.
        Assert.Equal(["other", "doc-a"], _store.List(documentKey: "FILE:A").Select(item => item.JobId));
        Assert.Equal(["doc-b", "doc-a"], _store.List(accountKey: "ME@example.com").Select(item => item.JobId));
        Assert.Single(_store.List(limit: 1));

        // With both keys given, only the entry matching both (doc-a) is removed, and Clear returns
        // the number removed. Clear() with no keys then removes the remaining two.
        Assert.Equal(1, _store.Clear("file:a", "me@example.com"));
        Assert.Equal(["other", "doc-b"], _store.List().Select(item => item.JobId));
        Assert.Equal(2, _store.Clear());
        Assert.Empty(_store.List());
    }

    [Fact]
    public async Task SavingPastTwentyFiveDropsTheOldest()
    {
        // There are 26 saves against a cap of 25, so the first save, job-0, is the one that must
        // go.
        for (var index = 0; index < 26; index++)
        {
            await _store.SaveAsync(Request("job-" + index));
        }

        var items = _store.List(limit: 50);
        Assert.Equal(25, items.Count);
        Assert.DoesNotContain(items, item => item.JobId == "job-0");
        // The folder must hold exactly 50 files after the 26th save, twice the 25 kept entries.
        Assert.Equal(50, Directory.GetFiles(_root).Length);
    }

    [Fact]
    public async Task MissingDataOrFolderIsHandled()
    {
        // Whitespace-only image data is refused with ArgumentException. A store over a folder that
        // does not exist lists nothing and clears zero instead of throwing.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.SaveAsync(Request("job") with { DataBase64 = " " }));
        var absent = new LocalRenderHistoryStore(Path.Combine(_root, "absent"));
        Assert.Empty(absent.List());
        Assert.Equal(0, absent.Clear());
    }
}

public sealed class RhinoLayerListingServiceTests
{
    [Fact]
    public void BuildsSortedFullPathsWithoutDeletedLayers()
    {
        // Records are id, name, parent id, colour and two flags, the last marking a deleted layer.
        // "Gone" is deleted and left out; "Orphan" hangs under it and so gets only its own name as
        // its path.
        var response = RhinoLayerListingService.BuildResponse(
        [
            new("c", "Walls", "p", "#FF0000", true, false),
            new("p", "Building", null, "#000000", true, false),
            new("d", "Gone", "p", "#000000", true, true),
            new("o", "Orphan", "d", "#000000", false, false),
            new("a", "annex", null, "#000000", true, false),
        ]);

        // Paths join names with "::", parent first, and sort without regard to case, which puts
        // "annex" ahead of "Building".
        Assert.Equal(["annex", "Building", "Building::Walls", "Orphan"], response.Layers.Select(layer => layer.FullPath));
    }

    [Fact]
    public void ParentCycleStops()
    {
        var response = RhinoLayerListingService.BuildResponse(
        [
            new("x", "X", "y", "#000000", true, false),
            new("y", "Y", "x", "#000000", true, false),
        ]);

        // X's parent is Y and Y's parent is X, so each walk adds one ancestor and stops at the
        // first layer already visited: layer Y gets "X::Y" and layer X gets "Y::X".
        Assert.Equal(["X::Y", "Y::X"], response.Layers.Select(layer => layer.FullPath));
    }
}

public sealed class BridgeNavigationUriBuilderTests
{
    private static readonly Uri WebApp = new("https://app.example/studio?tab=1");

    [Fact]
    public void RhinoUriCarriesBridgeFragmentAndShellQuery()
    {
        // The existing query is kept and rfShell is appended. The bridge values travel in the
        // fragment, with the token percent-encoded ("a b" becomes "a%20b").
        var uri = BridgeNavigationUriBuilder.BuildRhinoUri(WebApp, 5123, "a b", RhinoBridgeTransport.Eto, 42);

        Assert.Equal("?tab=1&rfShell=42", uri.Query);
        Assert.Equal("#bridgePort=5123&bridgeToken=a%20b&bridgeHost=rhino&bridgeTransport=eto", uri.Fragment);
        // The Eto transport is written into the fragment, while the Http transport leaves
        // bridgeTransport out.
        Assert.DoesNotContain("bridgeTransport",
            BridgeNavigationUriBuilder.BuildRhinoUri(new Uri("http://localhost:5173/"), 1, "t", RhinoBridgeTransport.Http, 1).Fragment);
    }

    [Fact]
    public void BrowserUriHasNoShellQuery()
    {
        var uri = BridgeNavigationUriBuilder.BuildBrowserUri(WebApp, 65535, "tok");

        // Browser URIs keep the app's query untouched and mark the host as browser; 65535 is
        // accepted as a port.
        Assert.Equal("https://app.example/studio?tab=1#bridgePort=65535&bridgeToken=tok&bridgeHost=browser", uri.AbsoluteUri);
    }

    [Fact]
    public void RejectsBadPortTokenAndScheme()
    {
        // Ports must lie in 1..65535. A blank token and a file: URI both throw ArgumentException
        // itself, because Assert.Throws checks the exact type.
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeNavigationUriBuilder.BuildBrowserUri(WebApp, 0, "tok"));
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeNavigationUriBuilder.BuildBrowserUri(WebApp, 65536, "tok"));
        Assert.Throws<ArgumentException>(() => BridgeNavigationUriBuilder.BuildBrowserUri(WebApp, 80, " "));
        Assert.Throws<ArgumentException>(() => BridgeNavigationUriBuilder.BuildBrowserUri(new Uri("file:///tmp/app"), 80, "tok"));
    }
}

public sealed class PanelStartupStateTests
{
    /// <summary>
    /// A fixed instant, so deadline checks can be placed exactly relative to Start + Timeout.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ReadyOnlyForTheCurrentGeneration()
    {
        var state = new PanelStartupState();
        Assert.Equal(PanelStartupStatus.NotStarted, state.Status);

        // Each Begin returns a new generation and supersedes the one before it. Ready with the
        // stale first generation is refused, the current one succeeds once and sets HasOpened, and
        // a repeat is refused.
        var first = state.Begin(Start);
        var second = state.Begin(Start);
        Assert.False(state.Ready(first));
        Assert.True(state.Ready(second));
        Assert.True(state.HasOpened);
        Assert.False(state.Ready(second));
        // Once the panel is ready, reaching the deadline no longer fails the start.
        Assert.False(state.CheckDeadline(Start + PanelStartupState.Timeout));
    }

    [Fact]
    public void FailsOnceAndAtTheDeadline()
    {
        var state = new PanelStartupState();
        var generation = state.Begin(Start);
        // Fail reports true only for the first failure of a generation, and the flag picks
        // Unresponsive rather than Failed.
        Assert.True(state.Fail(generation, unresponsive: true));
        Assert.Equal(PanelStartupStatus.Unresponsive, state.Status);
        Assert.False(state.Fail(generation, unresponsive: false));

        state.Begin(Start);
        // The deadline is inclusive: one second before Start + Timeout the start is still pending,
        // and exactly at it the start fails while HasOpened stays false.
        Assert.False(state.CheckDeadline(Start + PanelStartupState.Timeout - TimeSpan.FromSeconds(1)));
        Assert.True(state.CheckDeadline(Start + PanelStartupState.Timeout));
        Assert.Equal(PanelStartupStatus.Failed, state.Status);
        Assert.False(state.HasOpened);
    }
}

public sealed class ProviderCatalogTests
{
    /// <summary>
    /// Every provider carries the same three models, with m2 disabled, so model choice depends only
    /// on the asked id and the default.
    /// </summary>
    private static ProviderDescriptor Provider(string id, bool enabled, bool imageToImage, string? defaultModelId = null) =>
        new(id, id, enabled, defaultModelId, new ProviderCapabilities(imageToImage, 1, false),
        [
            new("m1", "M1", true, 0m),
            new("m2", "M2", false, 0m),
            new("m3", "M3", true, 0m),
        ]);

    [Fact]
    public void FirstImageToImageProviderSkipsDisabledAndTextOnly()
    {
        // Order matters here: the first entry is disabled and the second cannot do image-to-image,
        // so the third is the first that qualifies.
        var chosen = ProviderCatalog.FirstImageToImageProvider(
            [Provider("off", false, true), Provider("text", true, false), Provider("on", true, true)]);

        Assert.Equal("on", chosen?.Id);
    }

    [Fact]
    public void ResolveModelPrefersAskedThenDefaultThenFirst()
    {
        // An asked id beats the default, and a blank ask falls back to the default, then to the
        // first model. Asking for the disabled m2 yields null rather than a fallback, and so does
        // an empty model list.
        Assert.Equal("m3", ProviderCatalog.ResolveModel(Provider("p", true, true, "m1"), "m3")?.Id);
        Assert.Equal("m3", ProviderCatalog.ResolveModel(Provider("p", true, true, "m3"), " ")?.Id);
        Assert.Equal("m1", ProviderCatalog.ResolveModel(Provider("p", true, true), null)?.Id);
        Assert.Null(ProviderCatalog.ResolveModel(Provider("p", true, true), "m2"));
        Assert.Null(ProviderCatalog.ResolveModel(Provider("p", true, true) with { Models = [] }, "m1"));
    }
}

public sealed class RhinoFrameApiClientTests
{
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is kept with its body, which is read as text during the send so the
        /// assertions can parse it afterwards.
        /// </summary>
        public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private static (RhinoFrameApiClient Client, RecordingHandler Handler) Client(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new RecordingHandler(status, body);
        // Every expected URL below keeps this base address's /v1/ path in front of the endpoint
        // path.
        return (new RhinoFrameApiClient(new HttpClient(handler), new RhinoFrameApiOptions(new Uri("http://api.test/v1/"), "secret")), handler);
    }

    /// <summary>
    /// Joins every value of the header. GetValues throws if the header was not sent, which fails
    /// the test.
    /// </summary>
    private static string Header(HttpRequestMessage request, string name) => string.Join(",", request.Headers.GetValues(name));

    [Fact]
    public async Task CreateRenderJobSendsBodyAuthAndIdempotencyKey()
    {
        // The canned response uses the PascalCase property names the client reads back, such as
        // EstimatedCredits 7.
        var (client, handler) = Client("""{"JobId":"j1","Status":"queued","ProviderModelId":"m","EstimatedCredits":7,"EstimatedProviderCostUsd":0.02}""");
        var payload = RhinoFrameApiClient.BuildDirectApiRequest("openai", null, "a house", "asset-1", "16:9", "1536x864", "high", null, "depth-1", null, null);

        var job = await client.CreateRenderJobAsync(payload, "key-1");

        var (request, body) = Assert.Single(handler.Requests);
        // The options' secret goes out as x-rhinoframe-auth and the second argument as
        // Idempotency-Key. The body nests the viewport and depth asset ids under Inputs.
        Assert.Equal("http://api.test/v1/api/render-jobs", request.RequestUri!.AbsoluteUri);
        Assert.Equal("secret", Header(request, "x-rhinoframe-auth"));
        Assert.Equal("key-1", Header(request, "Idempotency-Key"));
        using var json = JsonDocument.Parse(body!);
        Assert.Equal("openai", json.RootElement.GetProperty("Provider").GetString());
        Assert.Equal("1536x864", json.RootElement.GetProperty("OutputSize").GetString());
        Assert.Equal("asset-1", json.RootElement.GetProperty("Inputs").GetProperty("ViewportAssetId").GetString());
        Assert.Equal("depth-1", json.RootElement.GetProperty("Inputs").GetProperty("DepthAssetId").GetString());
        Assert.Equal(7, job.EstimatedCredits);
    }

    [Fact]
    public async Task ResultAndLayerMaskCallsUseTheirPaths()
    {
        var (client, handler) = Client("""{"JobId":"j1","ResultAssetId":"r1","ResultUrl":"http://api.test/r1"}""");
        var result = await client.GetRenderJobResultAsync("j1");
        Assert.Equal("r1", result.ResultAssetId);
        Assert.Equal("/v1/api/render-jobs/j1/result", Assert.Single(handler.Requests).Request.RequestUri!.AbsolutePath);

        (client, handler) = Client("""{"Masks":[{"LayerId":"l1","PngBase64":"AA==","Width":2,"Height":3}]}""");
        // A new client is needed because each handler returns one fixed body for every request.
        // The mask request is POSTed as compact JSON holding only LayerIds.
        var masks = await client.AnalyzeLayerMasksAsync(new LayerMaskRequest(["l1"]));

        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/v1/api/layer-masks", request.RequestUri!.AbsolutePath);
        Assert.Equal("secret", Header(request, "x-rhinoframe-auth"));
        Assert.Equal("""{"LayerIds":["l1"]}""", body);
        Assert.Equal(3, Assert.Single(masks.Masks).Height);
    }

    [Fact]
    public async Task ErrorBodyBecomesTheMessage()
    {
        // A 400 response whose body is plain text with surrounding whitespace.
        var (client, _) = Client("  Provider is disabled.\n", HttpStatusCode.BadRequest);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetRenderJobAsync("j1"));

        // The exception message is the body trimmed of its spaces and newline.
        Assert.Equal("Provider is disabled.", error.Message);
    }
}

public sealed class LayerMaskBridgeServiceTests
{
    /// <summary>
    /// Records the visibility snapshot and restore calls, reports every layer as present, and
    /// throws on capture as when no viewport is active.
    /// </summary>
    private sealed class FailingAdapter : ILayerMaskCaptureAdapter
    {
        public List<string> Calls { get; } = [];

        public bool LayerExists(string layerId) => true;

        public IReadOnlyDictionary<string, bool> CaptureVisibilityState()
        {
            Calls.Add("state");
            return new Dictionary<string, bool>();
        }

        public void RestoreVisibilityState(IReadOnlyDictionary<string, bool> state) => Calls.Add("restore");

        public Task<LayerMaskCaptureResult> CaptureLayerMaskAsync(string layerId, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No active Rhino viewport to capture.");
    }

    [Fact]
    public async Task VisibilityIsRestoredAfterAFailedCapture()
    {
        var adapter = new FailingAdapter();

        // The layer id is a GUID padded with spaces. Because the expected calls include "state",
        // the padding must not stop the request before visibility is recorded.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LayerMaskBridgeService.CaptureAsync(new LayerMaskRequest([" " + Guid.NewGuid() + " "]), adapter));

        // Visibility is captured once and restored after the capture throws, with no further
        // calls.
        Assert.Equal(["state", "restore"], adapter.Calls);
    }
}
