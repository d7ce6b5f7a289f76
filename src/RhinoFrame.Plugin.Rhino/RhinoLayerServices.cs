/*
 * Connects the active Rhino document to the shared Core services. Listing turns each layer into a
 * snapshot for Core to shape. Mask capture gives Core's LayerMaskBridgeService an adapter that
 * reads, switches and restores layer visibility and screenshots the viewport. Both entry points
 * throw InvalidOperationException when no document is active.
 */
using Rhino;
using Rhino.DocObjects;
using RhinoFrame.Plugin.Core;

namespace RhinoFrame.Plugin;

public static class RhinoLayerListingService
{
    /// <summary>Lists the active document's layers with full paths.</summary>
    public static RhinoLayersResponse ListActiveDocumentLayers()
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document.");
        // Root layers have ParentLayerId Guid.Empty and get a null parent. The colour drops alpha
        // and becomes uppercase #RRGGBB, so red 96, green 160, blue 224 gives #60A0E0. Deleted
        // layers are passed on with their flag set.
        return Core.RhinoLayerListingService.BuildResponse(doc.Layers.Select(layer => new RhinoLayerSnapshot(
            layer.Id.ToString(),
            layer.Name,
            layer.ParentLayerId == Guid.Empty ? null : layer.ParentLayerId.ToString(),
            $"#{layer.Color.R:X2}{layer.Color.G:X2}{layer.Color.B:X2}",
            layer.IsVisible,
            layer.IsDeleted)));
    }
}

public static class RhinoLayerMaskCaptureService
{
    /// <summary>Captures one mask per requested layer of the active document; runs on the UI thread.</summary>
    public static LayerMaskResponse CaptureActiveViewportLayerMasks(LayerMaskRequest request)
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document.");
        // GetAwaiter().GetResult() waits for the Core service and rethrows its exception as is,
        // not wrapped in an AggregateException.
        return LayerMaskBridgeService.CaptureAsync(request, new RhinoLayerMaskCaptureAdapter(doc)).GetAwaiter().GetResult();
    }

    private sealed class RhinoLayerMaskCaptureAdapter(RhinoDoc doc) : ILayerMaskCaptureAdapter
    {
        public bool LayerExists(string layerId) => doc.Layers.FindId(Guid.Parse(layerId)) is { IsDeleted: false };

        public IReadOnlyDictionary<string, bool> CaptureVisibilityState() =>
            doc.Layers.ToDictionary(layer => layer.Id.ToString(), layer => layer.IsVisible);

        public void RestoreVisibilityState(IReadOnlyDictionary<string, bool> state)
        {
            foreach (var layer in doc.Layers)
            {
                // Layers absent from the saved state keep their current visibility.
                SetVisible(layer, state.GetValueOrDefault(layer.Id.ToString(), layer.IsVisible));
            }

            doc.Views.Redraw();
        }

        public Task<LayerMaskCaptureResult> CaptureLayerMaskAsync(string layerId, CancellationToken cancellationToken)
        {
            var maskLayerId = Guid.Parse(layerId);
            // Rhino draws a layer only while its parent layers are on, so they stay on with it.
            var shownLayerIds = new HashSet<Guid>();
            var shown = doc.Layers.FindId(maskLayerId);
            // Walks up from the mask layer through its parents. The walk ends when FindId finds no
            // layer for a root's Guid.Empty parent, and an id seen twice also stops the loop. For
            // Building::Glass this keeps Glass and Building on.
            while (shown is not null && shownLayerIds.Add(shown.Id))
            {
                shown = doc.Layers.FindId(shown.ParentLayerId);
            }

            foreach (var layer in doc.Layers)
            {
                // Every other layer is turned off, so the image holds the mask layer plus whatever
                // its parent layers draw themselves.
                SetVisible(layer, shownLayerIds.Contains(layer.Id));
            }

            doc.Views.Redraw();
            // Scale 1 makes each mask the viewport's own size.
            var capture = ViewportCaptureService.CaptureActiveViewportPng(doc, 1);
            return Task.FromResult(new LayerMaskCaptureResult(layerId, capture.PngBytes, capture.Width, capture.Height));
        }

        private static void SetVisible(Layer layer, bool visible)
        {
            layer.IsVisible = visible;
            layer.CommitChanges();
        }
    }
}
