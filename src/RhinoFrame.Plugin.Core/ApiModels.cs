/*
 * Immutable request and response records for JSON exchanged with a render service, covering
 * provider listing, upload slots, render job creation and status, and layer-mask generation. A
 * render job request carries an input bundle and provider choice, and its response nests the job
 * status and an optional result. The source-generated serializer context below registers all ten
 * records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core;

public sealed record ProvidersResponse(IReadOnlyList<ProviderDescriptor> Providers);

/// <summary>
/// ByteSize is an int, so a declared upload size cannot exceed int.MaxValue bytes, about 2 GiB.
/// </summary>
public sealed record CreateUploadRequest(string Purpose, string ContentType, string FileName, int ByteSize);

public sealed record CreateUploadResponse(string AssetId, string UploadUrl, string Method, DateTimeOffset ExpiresAt);

/// <summary>
/// Only InputBundle and ProviderId must be given; OutputFormat defaults to "png" and every other
/// setting defaults to null. The three dictionaries keep raw JsonElement values with no typed
/// shape.
/// </summary>
public sealed record CreateRenderJobRequest(
    RenderJobInputBundle InputBundle,
    string ProviderId,
    string OutputFormat = "png",
    string? Prompt = null,
    string? NegativePrompt = null,
    int? Steps = null,
    double? Cfg = null,
    string? SchedulerName = null,
    double? DenoisingStrength = null,
    double? ControlNetWeight = null,
    string? ControlNetStartEnd = null,
    int? Seed = null,
    string? ModelName = null,
    string? VaeName = null,
    Dictionary<string, JsonElement>? ControlNetParams = null,
    Dictionary<string, JsonElement>? LayerMaskConfig = null,
    Dictionary<string, JsonElement>? ProviderOverrides = null);

public sealed record CreateRenderJobResponse(RenderJobResponse Job);

/// <summary>
/// Status and Stage are plain strings, and ErrorCode, ErrorMessage, Result and ViewportPreviewUrl
/// may each be null.
/// </summary>
public sealed record RenderJobResponse(
    string JobId,
    string Status,
    string Stage,
    string ProviderId,
    DateTimeOffset CreatedAt,
    string? ErrorCode,
    string? ErrorMessage,
    int RetryCount,
    RenderJobResultResponse? Result,
    string? ViewportPreviewUrl);

public sealed record RenderJobResultResponse(
    string DownloadUrl,
    string MimeType,
    DateTimeOffset ExpiresAt,
    string? RevisionSnapshotId);

public sealed record LayerMaskRequest(string AssetId, RhinoLayersResponse RhinoLayers, double MaskDensity);

public sealed record LayerMaskResponse(AssetReferenceResponse Asset, RhinoFrameLayerMapResponse RhinoFrameLayers);

/// <summary>
/// Each layer is kept as an untyped JsonElement rather than a fixed record.
/// </summary>
public sealed record RhinoLayersResponse(IReadOnlyList<JsonElement> Layers);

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
