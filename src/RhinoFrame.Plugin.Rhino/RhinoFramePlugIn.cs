/*
 * Registers two panels with Rhino when the plug-in loads, the web panel captioned RhinoFrame and
 * the older one captioned RhinoFrame Legacy, and reports success.
 */
using System.Runtime.InteropServices;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoFrame.Plugin;

[Guid("7C2B6F0E-3A1D-4E8B-9F5A-2D4C6B8E1A37")]
public sealed class RhinoFramePlugIn : PlugIn
{
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(RhinoFrameWebPanel), "RhinoFrame");
        Panels.RegisterPanel(this, typeof(RhinoFramePanel), "RhinoFrame Legacy");
        return LoadReturnCode.Success;
    }
}
