/*
 * Defines request and response records for layer masks and Rhino layer lists, and registers them
 * with other API payloads in a System.Text.Json source-generated context, so serialization uses
 * prebuilt metadata instead of runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core;

/// <summary>
/// A new payload type also needs its own JsonSerializable entry on the context below, or the
/// context holds no metadata for it.
/// </summary>
public sealed record LayerMaskRequest(
    IReadOnlyList<string> SourcePaths,
    int Width,
    int Height
);

public sealed record LayerMaskResponse(
    IReadOnlyList<Base64DataUrl> Data
);

public sealed record RhinoLayersResponse(
    IReadOnlyList<string> Layers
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
