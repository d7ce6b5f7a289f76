/*
 * Renders the active view into a bitmap scaled from its viewport size and returns it as PNG bytes
 * with the bitmap's dimensions. For example, an 800x450 viewport at scale 2 asks for 1600x900.
 */
using Rhino;

namespace RhinoFrame.Plugin;

public sealed record ViewportCaptureResult(int Width, int Height, byte[] PngBytes);

public static class ViewportCaptureService
{
    /// <summary>Captures the document's active view at its viewport size times <paramref name="scale"/>, as PNG.</summary>
    public static ViewportCaptureResult CaptureActiveViewportPng(RhinoDoc? doc, int scale)
    {
        var view = doc?.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino viewport to capture.");
        var size = view.ActiveViewport.Size;
        using var bitmap = view.CaptureToBitmap(new System.Drawing.Size(size.Width * scale, size.Height * scale));
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        // The size reported is the bitmap's, not the one requested.
        return new ViewportCaptureResult(bitmap.Width, bitmap.Height, stream.ToArray());
    }
}
