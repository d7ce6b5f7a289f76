// Stand-in for RhinoCommon's views and layers (part of the Rhino host, not served by NuGet). A capture is a blank
// image of the asked size: the renderer is not rebuilt.
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Display
{
    public sealed class RhinoViewport
    {
        internal RhinoViewport(System.Drawing.Size size) => Size = size;

        public System.Drawing.Size Size { get; }
    }

    public sealed class RhinoView
    {
        internal RhinoView(System.Drawing.Size size) => ActiveViewport = new RhinoViewport(size);

        public RhinoViewport ActiveViewport { get; }

        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size) => new(size.Width, size.Height);
    }
}

namespace Rhino.DocObjects
{
    public sealed class Layer
    {
        internal Layer(Guid id, string name, Guid parentLayerId, System.Drawing.Color color, bool isVisible, bool isDeleted)
        {
            (Id, Name, ParentLayerId, Color, IsVisible, IsDeleted) = (id, name, parentLayerId, color, isVisible, isDeleted);
        }

        public Guid Id { get; }
        public string Name { get; }
        public Guid ParentLayerId { get; }
        public System.Drawing.Color Color { get; }
        public bool IsVisible { get; set; }
        public bool IsDeleted { get; }

        /// <summary>Layers here are the document's own, so a change is already in the document.</summary>
        public bool CommitChanges() => true;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        internal ViewTable(System.Drawing.Size viewportSize) => ActiveView = new RhinoView(viewportSize);

        public RhinoView? ActiveView { get; }

        /// <summary>
        /// This is empty here, whereas Rhino's Redraw repaints every view.
        /// </summary>
        public void Redraw()
        {
        }
    }

    public sealed class LayerTable(IEnumerable<Layer> layers) : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = layers.ToList();

        public Layer? FindId(Guid layerId) => _layers.FirstOrDefault(layer => layer.Id == layerId);

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
