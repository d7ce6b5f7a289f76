/*
 * Declares the immutable records exchanged with the RhinoFrame API, plus the source-generated JSON
 * context that the API client passes to every JSON read and write. Nested records such as
 * ProviderCapabilities and LayerMaskItem are serialized as part of the top-level types listed on
 * the context. Any new top-level type the client sends or reads needs its own JsonSerializable
 * entry, because RhinoFrameJsonContext.Default only exposes typed metadata for listed types. With
 * no options attribute, the context uses default serializer settings, so JSON member names must
 * match these property names as written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Each limit is nullable, so a missing bound deserializes to null and not to zero.
/// </summary>
public sealed record ProviderCapabilities(bool SupportsMask, int? MinSteps, int? MaxSteps, int? MinBatchCount, int? MaxBatchCount);

public sealed record ProviderModelDescriptor(string Id, string Kind);

public sealed record ProviderDescriptor(
    string Id,
    string Name,
    bool Available,
    decimal BuyerPrice,
    ProviderCapabilities Capabilities,
    IReadOnlyList<ProviderModelDescriptor> Models
);

public sealed record ProvidersResponse(IReadOnlyList<ProviderDescriptor> Providers);

public sealed record CreateUploadRequest(string ContentType, long ContentLength);

/// <summary>
/// ExpiresAt is parsed as a DateTimeOffset, so System.Text.Json requires the JSON value to be an
/// ISO 8601 date-time string.
/// </summary>
public sealed record CreateUploadResponse(
    string UploadId,
    string UploadUrl,
    string Method,
    Dictionary<string, string> Headers,
    DateTimeOffset ExpiresAt
);

public sealed record RenderJobInputBundle(string TypeId, IReadOnlyList<string> UploadIds);

public sealed record CreateRenderJobRequest(
    string Provider,
    string? Model,
    string Prompt,
    string? NegativePrompt,
    int Steps,
    int BatchCount,
    decimal? CfgScale,
    RenderJobInputBundle Inputs,
    decimal? MetricWidthMm,
    decimal? MetricHeightMm
);

public sealed record CreateRenderJobResponse(
    string JobId,
    string Status,
    string Provider,
    string Type,
    decimal? Price
);

public sealed record RenderJobResponse(
    string JobId,
    string Status,
    string Provider,
    string Type,
    decimal? Price,
    string? FailureCode
);

public sealed record RenderJobResultResponse(
    string JobId,
    string Type,
    IReadOnlyList<string> Images
);

public sealed record LayerMaskRequest(
    IReadOnlyList<string> LayerPaths,
    int ViewportWidth,
    int ViewportHeight,
    string OutputItemType
);

/// <summary>
/// SuggestedStart and SuggestedEnd are nullable, and Ratio is a decimal, so fractional ratios keep
/// their exact decimal digits without binary floating-point rounding.
/// </summary>
public sealed record LayerMaskItem(
    string Id,
    string Name,
    string FullPath,
    int? SuggestedStart,
    int? SuggestedEnd,
    decimal Ratio,
    string Color,
    IReadOnlyList<string> MaskUploadIds
);

public sealed record LayerMaskResponse(
    IReadOnlyList<LayerMaskItem> Masks
);

public sealed record RhinoLayerInfo(
    string Id,
    string Name,
    string FullPath,
    string Color,
    bool Visible
);

public sealed record RhinoLayersResponse(
    IReadOnlyList<RhinoLayerInfo> Layers
);

[JsonSerializable(typeof(ProvidersResponse))]
[JsonSerializable(typeof(CreateUploadRequest))]
[JsonSerializable(typeof(CreateUploadResponse))]
[JsonSerializable(typeof(CreateRenderJobRequest))]
[JsonSerializable(typeof(CreateRenderJobResponse))]
[JsonSerializable(typeof(RenderJobResponse))]
[JsonSerializable(typeof(RenderJobResultResponse))]
[JsonSerializable(typeof(LayerMaskRequest))]
[JsonSerializable(typeof(LayerMaskResponse))]
[JsonSerializable(typeof(RhinoLayersResponse))]
internal partial class RhinoFrameJsonContext : JsonSerializerContext
{
}
