// Stand-in for Eto.Drawing (part of the Rhino host, not served by NuGet): sizes and bitmaps read from PNG, nothing is drawn.
using BigGustave;

namespace Eto.Drawing;

public struct Size(int width, int height)
{
    public int Width { get; set; } = width;
    public int Height { get; set; } = height;
}

public abstract class Image : IDisposable
{
    public abstract int Width { get; }
    public abstract int Height { get; }

    /// <summary>
    /// This is empty here, whereas Eto's Dispose frees the platform image.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>A bitmap read from a PNG stream; nothing is drawn, so only its size is kept.</summary>
public sealed class Bitmap : Image
{
    public Bitmap(Stream stream)
    {
        var png = Png.Open(stream);
        (Width, Height) = (png.Width, png.Height);
    }

    public override int Width { get; }
    public override int Height { get; }
}
