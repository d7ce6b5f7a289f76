namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Product-visible layer shape returned by the local Rhino bridge.
/// </summary>
public sealed record RhinoLayerInfo(
    string Id,
    string Name,
    string FullPath,
    string Color,
    bool Visible);

/// <summary>
/// Response shape for the bridge layers endpoint.
/// </summary>
public sealed record RhinoLayersResponse(IReadOnlyList<RhinoLayerInfo> Layers);

/// <summary>
/// Runtime-neutral layer data collected by the Rhino adapter.
/// </summary>
public sealed record RhinoLayerSnapshot(
    string Id,
    string Name,
    string? ParentLayerId,
    string Color,
    bool Visible,
    bool IsDeleted);

/// <summary>
/// Converts Rhino layer snapshots into the frontend-neutral bridge response.
/// </summary>
public static class RhinoLayerListingService
{
    /// <summary>
    /// Builds active-layer listing data with full Rhino layer paths.
    /// </summary>
    public static RhinoLayersResponse BuildResponse(IEnumerable<RhinoLayerSnapshot> layers)
    {
        var activeLayers = layers.Where(layer => !layer.IsDeleted).ToArray();
        // Ids that repeat, ignoring case, make ToDictionary throw.
        var byId = activeLayers.ToDictionary(layer => layer.Id, StringComparer.OrdinalIgnoreCase);
        var listedLayers = activeLayers
            .Select(layer => new RhinoLayerInfo(
                layer.Id,
                layer.Name,
                BuildFullPath(layer, byId),
                layer.Color,
                layer.Visible))
            .OrderBy(layer => layer.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new RhinoLayersResponse(listedLayers);
    }

    private static string BuildFullPath(
        RhinoLayerSnapshot layer,
        IReadOnlyDictionary<string, RhinoLayerSnapshot> byId)
    {
        // Names are pushed from the leaf upward, so the stack yields the root first: layer "B"
        // under "A" becomes "A::B".
        var pathParts = new Stack<string>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = layer;

        // seenIds makes a cyclic parent chain stop at the first repeated id instead of looping
        // forever.
        while (seenIds.Add(current.Id))
        {
            pathParts.Push(current.Name);
            // A parent that is absent or deleted ends the walk, so the path starts at the nearest
            // listed ancestor.
            if (string.IsNullOrWhiteSpace(current.ParentLayerId)
                || !byId.TryGetValue(current.ParentLayerId, out var parent))
            {
                break;
            }

            current = parent;
        }

        return string.Join("::", pathParts);
    }
}
