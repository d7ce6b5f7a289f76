using System.Text.Json.Serialization;

namespace RhinoFrame.Plugin.Core;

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
internal partial class RhinoFrameJsonContext : JsonSerializerContext;
