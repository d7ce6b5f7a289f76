// Stand-in for Rhino.UI's Panels (part of the Rhino host, not served by NuGet): a registered panel type is created
// once when first opened, which raises its Load event, and disposed when Rhino exits.
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI;

public static class Panels
{
    private static readonly Dictionary<Type, string> Registered = [];
    private static readonly Dictionary<Type, Panel> Open = [];

    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption) => Registered[panelType] = caption;

    public static void OpenPanel(Type panelType)
    {
        if (!Registered.ContainsKey(panelType))
        {
            throw new InvalidOperationException($"Panel {panelType.Name} is not registered.");
        }

        if (Open.ContainsKey(panelType))
        {
            return;
        }

        var panel = (Panel)Activator.CreateInstance(panelType)!;
        Open[panelType] = panel;
        panel.TriggerLoad();
    }

    public static T? GetPanel<T>() where T : Panel => Open.GetValueOrDefault(typeof(T)) as T;

    internal static void CloseAll()
    {
        foreach (var panel in Open.Values)
        {
            panel.Dispose();
        }

        Open.Clear();
    }
}
