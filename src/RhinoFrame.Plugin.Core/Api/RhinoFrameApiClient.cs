/*
 * Wraps one HttpClient to call the RhinoFrame HTTP API: it lists providers, reserves an upload
 * slot and pushes bytes to it, creates and polls render jobs, fetches job results, requests layer
 * masks and downloads files. Every path is relative to the base address set in the constructor.
 * Five of the eight calls add the auth token header from the options. Each response passes through
 * EnsureSuccessAsync before its JSON body is read with the source-generated RhinoFrameJsonContext.
 * UploadAssetContentAsync needs the CreateUploadResponse that CreateUploadAsync returns, and the
 * job status and result calls take a job id from a created job.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RhinoFrame.Plugin.Core;

public sealed class RhinoFrameApiClient
{
    private readonly HttpClient _httpClient;
    private readonly RhinoFrameApiOptions _options;

    public RhinoFrameApiClient(HttpClient httpClient, RhinoFrameApiOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        // This sets BaseAddress on the injected HttpClient itself, so the change reaches every
        // holder of that instance, and HttpClient throws if this runs after the client has already
        // sent a request. Relative paths such as "api/uploads" resolve against it, and under
        // standard URI resolution a base without a trailing slash loses its last path segment.
        _httpClient.BaseAddress = options.BaseAddress;
    }

    public async Task<ProvidersResponse> GetProvidersAsync(CancellationToken cancellationToken = default)
    {
        // Sends no auth header. On a non-success status, GetFromJsonAsync throws
        // HttpRequestException without the server text that EnsureSuccessAsync would surface. A
        // literal JSON null body becomes an empty provider list.
        return await _httpClient.GetFromJsonAsync("api/providers", RhinoFrameJsonContext.Default.ProvidersResponse, cancellationToken)
               ?? new ProvidersResponse(Array.Empty<ProviderDescriptor>());
    }

    public async Task<CreateUploadResponse> CreateUploadAsync(string fileName, string contentType, int byteSize, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/uploads")
        {
            Content = JsonContent.Create(
                new CreateUploadRequest("render-input", contentType, fileName, byteSize),
                RhinoFrameJsonContext.Default.CreateUploadRequest
            )
        };

        // TryAddWithoutValidation skips header-format checks and returns false instead of
        // throwing, and that result is ignored here, so a rejected token is dropped without
        // notice.
        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", _options.AuthToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // This must run before the body is read, so that a failed request raises the server's
        // error text instead of a JSON parse error.
        await EnsureSuccessAsync(response, cancellationToken);

        // A literal JSON null body deserializes to null and is turned into an exception here
        // instead of being returned.
        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.CreateUploadResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty upload response.");
    }

    public async Task UploadAssetContentAsync(CreateUploadResponse upload, byte[] bytes, string contentType, CancellationToken cancellationToken = default)
    {
        // Method and URL come from the upload reservation, so an absolute UploadUrl bypasses
        // BaseAddress; no auth header is added to this request.
        using var request = new HttpRequestMessage(new HttpMethod(upload.Method), upload.UploadUrl)
        {
            Content = new ByteArrayContent(bytes)
        };
        // Content-Type is set on the content headers because HttpClient rejects it on request
        // headers.
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public static CreateRenderJobRequest BuildDirectApiRequest(
        string provider,
        string? providerModelId,
        string prompt,
        string viewportAssetId,
        string aspectRatio,
        string outputSize,
        string quality,
        string? lineAssetId,
        string? depthAssetId,
        string? materialAssetId,
        string? styleReferenceAssetId)
    {
        // Builds the payload without any HTTP call. A null providerModelId is passed as an empty
        // string instead of being left null.
        return new CreateRenderJobRequest(
            "direct_api",
            provider,
            providerModelId ?? string.Empty,
            prompt,
            "none",
            quality,
            null,
            aspectRatio,
            outputSize,
            new RenderJobInputBundle(viewportAssetId, lineAssetId, depthAssetId, materialAssetId, styleReferenceAssetId));
    }

    public async Task<CreateRenderJobResponse> CreateRenderJobAsync(
        CreateRenderJobRequest payload,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/render-jobs")
        {
            Content = JsonContent.Create(payload, RhinoFrameJsonContext.Default.CreateRenderJobRequest)
        };

        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", _options.AuthToken);
        // Carries the caller's key so one submission can be retried under the same key; no other
        // method sends this header.
        request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.CreateRenderJobResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty render job response.");
    }

    public async Task<RenderJobResponse> GetRenderJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/render-jobs/{jobId}");
        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", _options.AuthToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.RenderJobResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty job status response.");
    }

    public async Task<RenderJobResultResponse> GetRenderJobResultAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // Uses the same auth and error handling as GetRenderJobAsync, but targets the job's result
        // sub-resource.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/render-jobs/{jobId}/result");
        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", _options.AuthToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.RenderJobResultResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty job result response.");
    }

    public async Task<LayerMaskResponse> AnalyzeLayerMasksAsync(
        LayerMaskRequest payload,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/layer-masks")
        {
            Content = JsonContent.Create(payload, RhinoFrameJsonContext.Default.LayerMaskRequest)
        };

        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", _options.AuthToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.LayerMaskResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty layer mask response.");
    }

    public async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default)
    {
        // Sends no auth header. An absolute url is used as is, while a relative one resolves
        // against BaseAddress.
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The whole body is buffered into memory, so the only size bound is the client's response
        // buffer limit.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Shared failure path for every call except GetProvidersAsync. A success status returns at
    /// once; otherwise the response text decides which exception is thrown.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            // The trimmed body becomes the message, so callers see the server's own wording but no
            // status code.
            throw new InvalidOperationException(responseBody.Trim());
        }

        // With an empty or whitespace body, this throws HttpRequestException carrying the status
        // code.
        response.EnsureSuccessStatusCode();
        throw new InvalidOperationException("RhinoFrame API request failed.");
    }
}
