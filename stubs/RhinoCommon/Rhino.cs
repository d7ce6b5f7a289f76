// Stand-in for RhinoCommon's Rhino namespace (part of the Rhino host, not served by NuGet): the application, which
// runs typed commands on the Eto UI thread, and a document read from a small JSON description instead of a .3dm file.
using System.Text.Json;
using Eto.Forms;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public static class RhinoApp
{
    internal static readonly List<Command> Commands = [];

    public static Version Version { get; } = new(8, 0);

    public static void WriteLine(string message) => Console.WriteLine(message);

    public static void InvokeOnUiThread(Delegate method, params object?[] args) =>
        Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));

    /// <summary>There is no main window to focus.</summary>
    public static void SetFocusToMainWindow(RhinoDoc doc)
    {
    }

    /// <summary>Runs the command with this English name on the UI thread, as typed at Rhino's command line.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var name = script.Trim();
        var command = Commands.FirstOrDefault(item => item.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (command is null)
        {
            WriteLine("Unknown command: " + name);
            return false;
        }

        if (echo)
        {
            WriteLine("Command: " + command.EnglishName);
        }

        var result = Result.Failure;
        try
        {
            Application.Instance.Invoke(() => result = command.Execute(RhinoDoc.ActiveDoc, RunMode.Interactive));
        }
        catch (Exception error)
        {
            WriteLine($"{command.EnglishName} failed: {error.GetBaseException().Message}");
        }

        return result == Result.Success;
    }

    /// <summary>Closes the open panels, as Rhino does when it exits.</summary>
    public static void Exit() => Application.Instance.Invoke(UI.Panels.CloseAll);
}

public sealed class RhinoDoc
{
    private static uint _nextSerialNumber = 1;

    private RhinoDoc(string name, string? path, System.Drawing.Size viewportSize, IEnumerable<Layer> layers)
    {
        Name = name;
        Path = path;
        Views = new ViewTable(viewportSize);
        Layers = new LayerTable(layers);
        ActiveDoc = this;
    }

    public static RhinoDoc? ActiveDoc { get; set; }

    public string Name { get; }
    public string? Path { get; }
    public uint RuntimeSerialNumber { get; } = _nextSerialNumber++;
    public ViewTable Views { get; }
    public LayerTable Layers { get; }

    /// <summary>A new Untitled document with one layer and an 800x600 viewport.</summary>
    public static RhinoDoc Create(string? modelTemplateFileName) =>
        new("Untitled", null, new System.Drawing.Size(800, 600), [new Layer(Guid.NewGuid(), "Default", Guid.Empty, System.Drawing.Color.Black, true, false)]);

    /// <summary>
    /// Opens a document description: <c>{"name", "path", "viewport": {"width", "height"}, "layers": [{"id", "name",
    /// "parent", "color": "#RRGGBB", "visible", "deleted"}]}</c>; "path" is relative to the description file.
    /// </summary>
    public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
    {
        wasAlreadyOpen = false;
        var description = JsonSerializer.Deserialize<DocumentDescription>(File.ReadAllText(filePath), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Empty document description: " + filePath);
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath))!;
        return new RhinoDoc(
            description.Name,
            description.Path is null ? null : System.IO.Path.Combine(folder, description.Path),
            new System.Drawing.Size(description.Viewport.Width, description.Viewport.Height),
            description.Layers.Select(layer => new Layer(
                layer.Id,
                layer.Name,
                layer.Parent ?? Guid.Empty,
                System.Drawing.ColorTranslator.FromHtml(layer.Color),
                layer.Visible,
                layer.Deleted)));
    }

    private sealed record DocumentDescription(string Name, string? Path, ViewportDescription Viewport, LayerDescription[] Layers);

    private sealed record ViewportDescription(int Width, int Height);

    private sealed record LayerDescription(Guid Id, string Name, Guid? Parent, string Color, bool Visible, bool Deleted);
}
