/*
 * Starts one Rhino session shared by every test class in the Rhino collection. Environment
 * variables point data, web and API settings at a temporary folder and at a local API server on a
 * free port. Only then is the sample document opened and the plug-in loaded. Helpers run commands,
 * run code on the UI thread, poll until a value appears, and call the HTTP bridge using the port
 * and token read from the web panel's URL fragment.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoFrame.Api.StandIn;
using RhinoFrame.Plugin;

namespace RhinoFrame.Tests;

/// <summary>
/// xUnit creates one RhinoFixture for all classes in this collection and runs them one at a time.
/// </summary>
[CollectionDefinition("Rhino")]
public sealed class RhinoCollection : ICollectionFixture<RhinoFixture>;

/// <summary>
/// Rhino as the stand-in application starts it: the sample document (copied to a temporary folder, where saves and
/// history land), the plug-in loaded, commands run as typed, and the RhinoFrame API stand-in on a free port.
/// </summary>
public sealed class RhinoFixture : IDisposable
{
    public RhinoFixture()
    {
        // Folder is already set here, because property initialisers run before the constructor
        // body.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("RHINOFRAME_WEB_URL", "http://localhost:5173/studio");
        Environment.CurrentDirectory = Folder;
        // Binding port 0 lets the OS pick a free port, which is read and then released for the API
        // server.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Api = RhinoFrameApiStandIn.Start(port, "test-token");
        Environment.SetEnvironmentVariable("RHINOFRAME_API_URL", Api.BaseUrl);
        Environment.SetEnvironmentVariable("RHINOFRAME_API_TOKEN", "test-token");
        var description = Path.Combine(Folder, "sample-document.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-document.json"), description);
        Doc = RhinoDoc.Open(description, out _);
        Assert.True(PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "RhinoFrame.Plugin.Rhino.dll"), out _));
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("rf-rhino-").FullName;
    public RhinoDoc Doc { get; }
    public RhinoFrameApiStandIn Api { get; }

    public static void Ui(Action action) => Application.Instance.Invoke(action);

    public T Run<T>(string command) where T : Panel
    {
        Assert.True(RhinoApp.RunScript(command, echo: false));
        return Panels.GetPanel<T>()!;
    }

    public WebView WebView => Run<RhinoFrameWebPanel>("RhinoFrame").Children.OfType<WebView>().Single();

    /// <summary>
    /// Values come back as they appear in the fragment, still percent-encoded.
    /// </summary>
    public string Fragment(string key) =>
        WebView.Url!.Fragment.TrimStart('#').Split('&').Select(pair => pair.Split('=')).Single(pair => pair[0] == key)[1];

    /// <summary>A client of the running bridge, as the web app calls it.</summary>
    public HttpClient Bridge(string? token = null)
    {
        var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Fragment("bridgePort")) };
        client.DefaultRequestHeaders.Add("X-RhinoFrame-Bridge-Token", token ?? Fragment("bridgeToken"));
        return client;
    }

    public async Task<(int Status, JsonElement Body)> Send(HttpMethod method, string path, object? body = null)
    {
        using var client = Bridge();
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    public static async Task<T> Eventually<T>(Func<T?> probe)
    {
        // Makes 200 tries 50 ms apart, about ten seconds in all; a null probe result means not
        // yet.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (probe() is { } value)
            {
                return value;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("Nothing came.");
    }

    public static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // Width and height are the big-endian integers at bytes 16 and 20, where the IHDR data
        // starts after the 8-byte signature and the chunk header.
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    public void Dispose()
    {
        // Exits Rhino, then stops the server, then deletes the folder that holds the document copy
        // and saved files.
        RhinoApp.Exit();
        Api.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
