/*
 * Two immutable records carry a render job's status, prompt, credit and provider-cost figures, and
 * its result asset.
 */
namespace RhinoFrame.Plugin.Core;

public sealed record RenderJobResponse(
    string Id,
    string Provider,
    string ProviderModelId,
    string Status,
    string Prompt,
    int EstimatedCredits,
    int? CreditsCharged,
    decimal? EstimatedProviderCostUsd,
    decimal? ActualProviderCostUsd,
    string? ResultAssetId,
    string? ResultUrl,
    string? ErrorMessage);

/// <summary>
/// Unlike RenderJobResponse, this record's fields are all non-nullable.
/// </summary>
public sealed record RenderJobResultResponse(
    string JobId,
    string ResultAssetId,
    string ResultUrl);
