using System.Net.Http.Json;
using System.Text.Json;

namespace RhinoFrame.Plugin.Core;

public sealed class RhinoFrameApiClient
{
    private readonly HttpClient _httpClient;

    public RhinoFrameApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ProvidersResponse> GetProvidersAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync("api/providers", RhinoFrameJsonContext.Default.ProvidersResponse, cancellationToken)
               ?? new ProvidersResponse(Array.Empty<ProviderDescriptor>());
    }

    public async Task<CreateUploadResponse> CreateUploadAsync(string token, string contentType, long contentLength, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/uploads")
        {
            Content = JsonContent.Create(
                new CreateUploadRequest(contentType, contentLength),
                RhinoFrameJsonContext.Default.CreateUploadRequest
            )
        };

        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.CreateUploadResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty upload response.");
    }

    public async Task<CreateRenderJobResponse> CreateRenderJobAsync(
        string token,
        CreateRenderJobRequest payload,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/render-jobs")
        {
            Content = JsonContent.Create(payload, RhinoFrameJsonContext.Default.CreateRenderJobRequest)
        };

        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.CreateRenderJobResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty render job response.");
    }

    public async Task<RenderJobResponse> GetRenderJobAsync(string token, string jobId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/render-jobs/{jobId}");
        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.RenderJobResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty job status response.");
    }

    public async Task<RenderJobResultResponse> GetRenderJobResultAsync(string token, string jobId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/render-jobs/{jobId}/result");
        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.RenderJobResultResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty job result response.");
    }

    public async Task<LayerMaskResponse> AnalyzeLayerMasksAsync(
        string token,
        LayerMaskRequest payload,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/layer-masks")
        {
            Content = JsonContent.Create(payload, RhinoFrameJsonContext.Default.LayerMaskRequest)
        };

        request.Headers.TryAddWithoutValidation("x-rhinoframe-auth", token);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync(RhinoFrameJsonContext.Default.LayerMaskResponse, cancellationToken)
               ?? throw new InvalidOperationException("RhinoFrame API returned an empty layer mask response.");
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            throw new InvalidOperationException(responseBody.Trim());
        }

        response.EnsureSuccessStatusCode();
        throw new InvalidOperationException("RhinoFrame API request failed.");
    }
}
