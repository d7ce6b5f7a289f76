namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Result of capturing a single layer mask
/// </summary>
/// <param name="LayerId">The layer GUID</param>
/// <param name="PngBytes">Raw PNG bytes</param>
/// <param name="Width">Image width in pixels</param>
/// <param name="Height">Image height in pixels</param>
public sealed record LayerMaskCaptureResult(
    string LayerId,
    byte[] PngBytes,
    int Width,
    int Height);

/// <summary>
/// Bridge service that orchestrates layer mask capture.
/// Captures a mask for each target layer, then restores original visibility state.
/// </summary>
public static class LayerMaskBridgeService
{
    /// <summary>
    /// Capture alpha masks for the requested layers.
    /// </summary>
    /// <param name="request">Layer mask capture request</param>
    /// <param name="adapter">Adapter for RhinoCommon operations</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response containing all captured layer masks</returns>
    public static async Task<LayerMaskResponse> CaptureAsync(
        LayerMaskRequest request,
        ILayerMaskCaptureAdapter adapter,
        CancellationToken cancellationToken = default)
    {
        // Rejected before any visibility is touched.
        if (request.LayerIds.Count == 0)
        {
            throw new ArgumentException("At least one layer ID is required.", nameof(request));
        }

        // Validate layer GUIDs first
        var normalizedIds = request.LayerIds.Select(layerId => layerId.Trim()).ToArray();
        // Every id is checked before visibility changes, so a bad or missing layer throws with the
        // document unchanged. Ids are trimmed but not de-duplicated, so a repeated id is captured
        // twice.
        foreach (var layerId in normalizedIds)
        {
            if (!Guid.TryParse(layerId, out _))
            {
                throw new ArgumentException($"Invalid layer ID: {layerId}", nameof(request));
            }

            if (!adapter.LayerExists(layerId))
            {
                throw new KeyNotFoundException($"Layer not found: {layerId}");
            }
        }

        // Capture current visibility state so we can restore it later
        var originalState = adapter.CaptureVisibilityState();

        try
        {
            var masks = new List<LayerMaskItem>();

            // Capture each target layer one at a time
            foreach (var layerId in normalizedIds)
            {
                // Cancellation is checked between layers. The finally block still restores
                // visibility.
                cancellationToken.ThrowIfCancellationRequested();

                var result = await adapter.CaptureLayerMaskAsync(layerId, cancellationToken);
                // The layer id comes from the adapter's result, not the request. Masks keep
                // request order.
                masks.Add(new LayerMaskItem(
                    result.LayerId,
                    Convert.ToBase64String(result.PngBytes),
                    result.Width,
                    result.Height));
            }

            return new LayerMaskResponse(masks);
        }
        finally
        {
            // Always restore original visibility state
            adapter.RestoreVisibilityState(originalState);
        }
    }
}

/// <summary>
/// RhinoCommon operations the layer mask capture needs, implemented by the Rhino plug-in.
/// </summary>
public interface ILayerMaskCaptureAdapter
{
    /// <summary>Whether the active document has a layer with this GUID that is not deleted.</summary>
    bool LayerExists(string layerId);

    /// <summary>Visibility of every layer, keyed by layer GUID.</summary>
    IReadOnlyDictionary<string, bool> CaptureVisibilityState();

    /// <summary>Puts back the visibility captured by <see cref="CaptureVisibilityState"/>.</summary>
    void RestoreVisibilityState(IReadOnlyDictionary<string, bool> state);

    /// <summary>Captures the active viewport with only the given layer, and the parent layers it is drawn under, visible.</summary>
    Task<LayerMaskCaptureResult> CaptureLayerMaskAsync(string layerId, CancellationToken cancellationToken);
}
