// Stand-in for the Rhino application. Plays Rhino's part and no more: opens the document described by the file given
// on the command line (else an Untitled one), loads the RhinoFrame plug-in, then runs each command typed at its
// command line on the UI thread, until Exit or end of input.
using Rhino;
using Rhino.PlugIns;

var doc = args.Length > 0 ? RhinoDoc.Open(args[0], out _) : RhinoDoc.Create(null);
if (!PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "RhinoFrame.Plugin.Rhino.dll"), out _))
{
    return 1;
}

RhinoApp.WriteLine($"Opened {doc.Name}. Type a command (RhinoFrame, RhinoFrameLegacy) or Exit.");
while (Console.ReadLine() is { } line && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        RhinoApp.RunScript(line, echo: true);
    }
}

RhinoApp.Exit();
return 0;
