// Stand-in for System.Drawing.Common's Bitmap, which Rhino ships beside RhinoCommon: the NuGet package runs only on
// Windows (on Linux it fails to load GDI+). A bitmap here is blank, of its size, and saves as PNG.
using BigGustave;

namespace System.Drawing
{
    public sealed class Bitmap(int width, int height) : IDisposable
    {
        public int Width { get; } = width;
        public int Height { get; } = height;

        /// <summary>Writes the bitmap as PNG, the one format the plug-in asks for.</summary>
        public void Save(Stream stream, Imaging.ImageFormat format) => stream.Write(PngBuilder.Create(Width, Height, false).Save());

        /// <summary>
        /// This is empty here, whereas a GDI+ bitmap frees its native handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private ImageFormat()
        {
        }

        public static ImageFormat Png { get; } = new();
    }
}
