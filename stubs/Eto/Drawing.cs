// Stand-in for Eto.Drawing (part of the Rhino host, not served by NuGet): sizes and PNG bitmaps, nothing is drawn.
using BigGustave;

namespace Eto.Drawing;

public struct Size(int width, int height)
{
    public int Width { get; set; } = width;
    public int Height { get; set; } = height;
}

public enum ImageFormat
{
    Png,
}

public abstract class Image : IDisposable
{
    public abstract int Width { get; }
    public abstract int Height { get; }

    public void Dispose()
    {
    }
}

/// <summary>A bitmap held as PNG bytes: a blank one of a given size, or one read from a PNG stream.</summary>
public sealed class Bitmap : Image
{
    private readonly byte[] _png;

    public Bitmap(int width, int height)
    {
        _png = PngBuilder.Create(width, height, false).Save();
        (Width, Height) = (width, height);
    }

    public Bitmap(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        _png = copy.ToArray();
        var png = Png.Open(_png);
        (Width, Height) = (png.Width, png.Height);
    }

    public override int Width { get; }
    public override int Height { get; }

    public void Save(Stream stream, ImageFormat format) => stream.Write(_png);
}
