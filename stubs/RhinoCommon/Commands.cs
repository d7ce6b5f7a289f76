// Stand-in for RhinoCommon's Rhino.Commands and Rhino.PlugIns (part of the Rhino host, not served by NuGet):
// loading a plug-in assembly runs the plug-in's OnLoad and registers its commands with RhinoApp.
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
        Scripted,
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Execute(RhinoDoc? doc, RunMode mode) => RunCommand(doc!, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog,
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Loads the plug-in assembly at this path: its plug-in class first, then its commands.</summary>
        public static bool LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = Assembly.LoadFrom(path);
            var plugInType = assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(PlugIn)) && !type.IsAbstract);
            plugInId = plugInType.GUID;
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
            var errorMessage = string.Empty;
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {plugInType.Name}: {errorMessage}");
                return false;
            }

            RhinoApp.Commands.AddRange(assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(Commands.Command)) && !type.IsAbstract)
                .Select(type => (Commands.Command)Activator.CreateInstance(type)!));
            return true;
        }
    }
}
