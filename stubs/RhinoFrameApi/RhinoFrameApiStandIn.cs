// Stand-in for the RhinoFrame API server, which drives AI image providers and is not rebuilt. It serves the paths the
// plug-in's RhinoFrameApiClient calls, in the JSON it writes and reads: providers from providers.json beside it,
// uploads kept in memory, and render jobs whose result is the uploaded viewport image itself. Errors answer with a
// plain message body.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using RhinoFrame.Plugin.Core;

namespace RhinoFrame.Api.StandIn;

public sealed class RhinoFrameApiStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _providersJson = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "providers.json"));
    private readonly IReadOnlyList<ProviderDescriptor> _providers;
    private readonly ConcurrentDictionary<string, Asset> _assets = new();
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    private RhinoFrameApiStandIn(int port, string token)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        Token = token;
        _providers = JsonSerializer.Deserialize<ProvidersResponse>(_providersJson)!.Providers;
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public string BaseUrl { get; }

    /// <summary>The token every call but providers, uploads and downloads must carry in <c>x-rhinoframe-auth</c>.</summary>
    public string Token { get; set; }

    public static RhinoFrameApiStandIn Start(int port, string token) => new(port, token);

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var segments = request.Url!.AbsolutePath.Trim('/').Split('/');
        try
        {
            // Paths not listed here answer 404, including the render-job result and layer-mask
            // paths that the client calls.
            var (status, body, contentType) = (request.HttpMethod, segments) switch
            {
                ("GET", ["api", "providers"]) => (200, _providersJson, "application/json"),
                ("POST", ["api", "uploads"]) => CreateUpload(Read<CreateUploadRequest>(request)),
                ("PUT", ["uploads", var assetId]) => StoreUpload(assetId, request),
                ("GET", ["assets", var assetId]) when _assets.TryGetValue(assetId, out var asset) && asset.Bytes is { } bytes =>
                    (200, bytes, asset.ContentType),
                ("POST", ["api", "render-jobs"]) => Authorized(request, () => CreateRenderJob(Read<CreateRenderJobRequest>(request))),
                ("GET", ["api", "render-jobs", var jobId]) => Authorized(request, () => PollRenderJob(jobId)),
                _ => Message(404, "Not found: " + request.HttpMethod + " " + request.Url.AbsolutePath),
            };
            response.StatusCode = status;
            response.ContentType = contentType;
            await response.OutputStream.WriteAsync(body);
        }
        catch (JsonException error)
        {
            var (status, body, contentType) = Message(400, "Invalid request body: " + error.Message);
            (response.StatusCode, response.ContentType) = (status, contentType);
            await response.OutputStream.WriteAsync(body);
        }
        finally
        {
            response.Close();
        }
    }

    private static T Read<T>(HttpListenerRequest request) =>
        JsonSerializer.Deserialize<T>(request.InputStream) ?? throw new JsonException("empty body");

    private static (int, byte[], string) Json<T>(T value) => (200, JsonSerializer.SerializeToUtf8Bytes(value), "application/json");

    private static (int, byte[], string) Message(int status, string message) => (status, Encoding.UTF8.GetBytes(message), "text/plain");

    private (int, byte[], string) Authorized(HttpListenerRequest request, Func<(int, byte[], string)> handle) =>
        request.Headers["x-rhinoframe-auth"] == Token ? handle() : Message(401, "Invalid RhinoFrame API token.");

    private (int, byte[], string) CreateUpload(CreateUploadRequest upload)
    {
        var assetId = "asset_" + Guid.NewGuid().ToString("N");
        _assets[assetId] = new Asset(upload.ContentType, null);
        return Json(new CreateUploadResponse(assetId, BaseUrl + "uploads/" + assetId, "PUT", DateTimeOffset.UtcNow.AddMinutes(15)));
    }

    private (int, byte[], string) StoreUpload(string assetId, HttpListenerRequest request)
    {
        if (!_assets.TryGetValue(assetId, out var asset))
        {
            return Message(404, "Unknown upload: " + assetId);
        }

        using var bytes = new MemoryStream();
        request.InputStream.CopyTo(bytes);
        _assets[assetId] = asset with { Bytes = bytes.ToArray() };
        return (200, [], "text/plain");
    }

    /// <summary>
    /// The Idempotency-Key header is not read here, so a repeated POST makes a new job.
    /// </summary>
    private (int, byte[], string) CreateRenderJob(CreateRenderJobRequest job)
    {
        var provider = _providers.FirstOrDefault(item => item.Id == job.Provider && item.Enabled);
        if (provider is null)
        {
            return Message(400, "Unknown or disabled provider: " + job.Provider);
        }

        if (!_assets.TryGetValue(job.Inputs.ViewportAssetId, out var viewport) || viewport.Bytes is null)
        {
            return Message(400, "Viewport asset was not uploaded: " + job.Inputs.ViewportAssetId);
        }

        var modelId = string.IsNullOrEmpty(job.ProviderModelId) ? provider.DefaultModelId ?? string.Empty : job.ProviderModelId;
        var costUsd = provider.Models.FirstOrDefault(model => model.Id == modelId)?.EstimatedCostUsd ?? 0m;
        var credits = Math.Max(1, (int)Math.Ceiling(costUsd / 0.003m));
        var jobId = "job_" + Guid.NewGuid().ToString("N");
        _jobs[jobId] = new Job(jobId, job, modelId, credits, costUsd);
        return Json(new CreateRenderJobResponse(jobId, "queued", modelId, credits, costUsd));
    }

    /// <summary>The first poll finds the job queued; later polls find it completed.</summary>
    private (int, byte[], string) PollRenderJob(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job))
        {
            return Message(404, "Render job not found: " + jobId);
        }

        var completed = Interlocked.Increment(ref job.Polls) > 1;
        var resultAssetId = job.Request.Inputs.ViewportAssetId;
        return Json(new RenderJobResponse(
            job.Id,
            job.Request.Provider,
            job.ModelId,
            completed ? "completed" : "queued",
            job.Request.Prompt,
            job.Credits,
            completed ? job.Credits : null,
            job.CostUsd,
            completed ? job.CostUsd : null,
            completed ? resultAssetId : null,
            completed ? BaseUrl + "assets/" + resultAssetId : null,
            null));
    }

    private sealed record Asset(string ContentType, byte[]? Bytes);

    private sealed record Job(string Id, CreateRenderJobRequest Request, string ModelId, int Credits, decimal CostUsd)
    {
        public int Polls;
    }
}
