// The plug-in imports these RhinoCommon namespaces but calls nothing in them; one marker each lets the imports resolve.
namespace Rhino.Collections
{
    internal static class NamespaceMarker;
}

namespace Rhino.Geometry
{
    internal static class NamespaceMarker;
}

namespace Rhino.Input.Custom
{
    internal static class NamespaceMarker;
}
