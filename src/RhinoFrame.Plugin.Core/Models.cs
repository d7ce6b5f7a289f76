/*
 * Immutable records for the request and response bodies of providers, uploads, render jobs, job
 * results and layer masks. Top-level bodies are registered in the source-generated JSON context,
 * and nested records such as ProviderInfo or LayerMaskItem are serialized through the lists and
 * properties that hold them.
 */
namespace RhinoFrame.Plugin.Core;

public sealed record ProvidersResponse(IReadOnlyList<ProviderInfo> Providers);

public sealed record ProviderInfo(
    string Provider,
    string PublicProperty,
    string? Aliases,
    string? MetadataKey,
    string Category  // camera, lighting, geometry, material, general
);

/// <summary>
/// BlobContentBase64 carries the file as Base64 text, so every 3 bytes become 4 characters and the
/// body is about a third larger than the file.
/// </summary>
public sealed record CreateUploadRequest(string FileName, string BlobContentBase64);

public sealed record CreateUploadResponse(
    string UploadId,
    string BlobName,
    string FileFormat,
    string VsceneUrl
);

/// <summary>
/// When omitted, OutputFormat defaults to "png" while RenderMode and FrameIndex stay null.
/// </summary>
public sealed record CreateRenderJobRequest(
    string UploadId,
    string BlobName,
    string Provider,
    string FileFormat,
    string? RenderMode = null,
    string? OutputFormat = "png",
    int? FrameIndex = null
);

public sealed record CreateRenderJobResponse(
    string JobId,
    string State,
    int? PositionInQueue
);

public sealed record RenderJobResponse(
    string JobId,
    string State,
    string? Reason,
    string? ErrorMessage,
    int? PositionInQueue,
    double? QueuedTimeMs,
    double? RunningTimeMs,
    string? Provider
);

public sealed record RenderJobResultResponse(
    string JobId,
    string State,
    string? ImageBlobUrl,
    JobStatistics? Statistics
);

public sealed record JobStatistics(
    double? AverageTimePerFrameMs,
    int? RenderedFrameCount
);

public sealed record LayerMaskRequest(
    IReadOnlyList<string> LayerIds
);

public sealed record LayerMaskItem(
    string LayerId,
    string PngBase64,
    int Width,
    int Height
);

public sealed record LayerMaskResponse(
    IReadOnlyList<LayerMaskItem> Masks
);

public sealed record RhinoLayerInfo(
    string Id,
    string Name,
    string? FullPath,
    string? Color,
    bool IsVisible
);

public sealed record RhinoLayersResponse(
    IReadOnlyList<RhinoLayerInfo> Layers
);
