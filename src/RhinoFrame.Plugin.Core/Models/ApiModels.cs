/*
 * Immutable positional records for API payloads: requesting an upload slot, submitting a render
 * job that refers to assets by id, and listing providers with their capabilities and models. Being
 * records, instances compare by value.
 */
using System;
using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core;

public sealed record CreateUploadRequest(
    string Purpose,
    string ContentType,
    string FileName,
    int ByteSize);

public sealed record CreateUploadResponse(
    string AssetId,
    string UploadUrl,
    string Method,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Only the viewport asset id is required; the other asset ids default to null, so callers can
/// leave out inputs they lack.
/// </summary>
public sealed record RenderJobInputBundle(
    string ViewportAssetId,
    string? LineAssetId = null,
    string? DepthAssetId = null,
    string? MaterialAssetId = null,
    string? StyleReferenceAssetId = null);

public sealed record CreateRenderJobRequest(
    string Mode,
    string Provider,
    string ProviderModelId,
    string Prompt,
    string StylePreset,
    string Quality,
    int? Seed,
    string AspectRatio,
    string OutputSize,
    RenderJobInputBundle Inputs);

/// <summary>
/// The estimated provider cost uses decimal, which keeps fractional amounts exact. Credits are
/// whole numbers.
/// </summary>
public sealed record CreateRenderJobResponse(
    string JobId,
    string Status,
    string ProviderModelId,
    int EstimatedCredits,
    decimal EstimatedProviderCostUsd);

public sealed record ProvidersResponse(IReadOnlyList<ProviderDescriptor> Providers);

public sealed record ProviderDescriptor(
    string Id,
    string Label,
    bool Enabled,
    string? DefaultModelId,
    ProviderCapabilities Capabilities,
    IReadOnlyList<ProviderModelDescriptor> Models);

/// <summary>
/// MaxInputImages is nullable, so a provider may give no limit.
/// </summary>
public sealed record ProviderCapabilities(
    bool ImageToImage,
    int? MaxInputImages,
    bool DepthControl);

public sealed record ProviderModelDescriptor(
    string Id,
    string Label,
    bool Enabled,
    decimal EstimatedCostUsd);
