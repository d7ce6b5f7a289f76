namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Request body for raster layer mask generation.
/// </summary>
public sealed record LayerMaskRequest(IReadOnlyList<string> LayerIds);

/// <summary>
/// Single PNG mask returned by the Rhino bridge.
/// </summary>
public sealed record LayerMaskItem(string LayerId, string PngBase64, int Width, int Height);

/// <summary>
/// Response shape for the bridge layer mask endpoint.
/// </summary>
public sealed record LayerMaskResponse(IReadOnlyList<LayerMaskItem> Masks);
