// Starts the RhinoFrame API stand-in: dotnet run --project stubs/RhinoFrameApi -- PORT TOKEN
using RhinoFrame.Api.StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
using var api = RhinoFrameApiStandIn.Start(port, args.Length > 1 ? args[1] : "dev-token");
Console.WriteLine($"RhinoFrame API stand-in on {api.BaseUrl}. Press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
