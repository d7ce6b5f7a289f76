/*
 * Hosts a web app inside a Rhino panel and relays the page's HTTP calls to a local bridge. The
 * panel starts the bridge, then opens the web app with the bridge port, token and transport in its
 * URL. On the Eto transport, page messages arrive at OnNativeBridgeMessageReceived. Each one is
 * checked, forwarded by HttpClient to the loopback bridge, and the reply is sent back into the
 * page as a script call. Disposal cancels in-flight requests and stops any replies from being
 * dispatched. Two commands open this panel or the legacy one.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoFrame.Plugin;

[Guid("30A0357C-F295-483B-902F-1C84464AA977")]
public sealed class RhinoFrameWebPanel : Panel
{
    private const string NativeBridgeRequestType = "rhinoframe:bridge-request";
    private const string NativeBridgeResponseCallback = "__rhinoFrameHandleNativeBridgeResponse";
    /// <summary>
    /// The infinite timeout means a pending request ends only when the bridge answers or the
    /// dispose token cancels it.
    /// </summary>
    private readonly HttpClient _nativeBridgeClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly CancellationTokenSource _nativeBridgeDisposeToken = new();
    private readonly Panel _webViewHost = new();
    private readonly WebView _webView = new();
    private readonly RhinoFrameLocalBridge _bridge;
    private bool _disposed;
    private const string DefaultWebAppUrl = "https://app.example/";

    public RhinoFrameWebPanel()
    {
        Uri webAppUri = ResolveWebAppUri();
        _bridge = RhinoFrameLocalBridge.Start(webAppUri.GetLeftPart(UriPartial.Authority));
        _webView.Url = Core.BridgeNavigationUriBuilder.BuildRhinoUri(
            webAppUri,
            _bridge.Port,
            _bridge.Token,
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Core.RhinoBridgeTransport.Eto : Core.RhinoBridgeTransport.Http,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _webViewHost.Content = _webView;
        Content = _webViewHost;
        _webView.DocumentLoaded += OnWebViewDocumentLoaded;
        InitializePlatformWebView();
    }

    protected override void Dispose(bool disposing)
    {
        // The _disposed flag makes teardown run once. It also lets queued UI callbacks see that
        // the panel is gone.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _webView.DocumentLoaded -= OnWebViewDocumentLoaded;
            DisposePlatformWebView();
            _bridge.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnWebViewDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
    {
        OnPlatformWebViewDocumentLoaded(sender, e);
    }

    /// <summary>
    /// The handler is async void, so every failure is handled here. Malformed JSON, a wrong type or
    /// a blank id is dropped silently, since there is no usable id to reply to. Cancellation caused
    /// by disposal sends no reply. Any other exception becomes status 0 with the exception message
    /// as Error.
    /// </summary>
    private async void OnNativeBridgeMessageReceived(object? sender, WebViewMessageEventArgs e)
    {
        NativeBridgeRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<NativeBridgeRequest>(
                e.Message,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return;
        }

        if (request is null
            || !string.Equals(request.Type, NativeBridgeRequestType, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(request.Id))
        {
            return;
        }

        NativeBridgeResponse response;
        try
        {
            response = await SendNativeBridgeRequestAsync(request, _nativeBridgeDisposeToken.Token);
        }
        catch (OperationCanceledException) when (_nativeBridgeDisposeToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            response = new NativeBridgeResponse(request.Id, 0, null, ex.Message);
        }

        DispatchNativeBridgeResponse(response);
    }

    /// <summary>
    /// Requests are checked in this order: token, then path, then method. A rejection returns a
    /// JSON error body with status 401, 400 or 405 and never reaches the network.
    /// </summary>
    private async Task<NativeBridgeResponse> SendNativeBridgeRequestAsync(
        NativeBridgeRequest request,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(request.Token, _bridge.Token, StringComparison.Ordinal))
        {
            return new NativeBridgeResponse(request.Id, 401, JsonSerializer.Serialize(new { error = "unauthorized" }), null);
        }

        if (!TryResolveBridgePath(request.Path, out Uri requestUri))
        {
            return new NativeBridgeResponse(request.Id, 400, JsonSerializer.Serialize(new { error = "invalid_bridge_path" }), null);
        }

        HttpMethod method = string.IsNullOrWhiteSpace(request.Method)
            ? HttpMethod.Get
            : new HttpMethod(request.Method.Trim().ToUpperInvariant());
        if (method != HttpMethod.Get && method != HttpMethod.Post && method != HttpMethod.Delete)
        {
            return new NativeBridgeResponse(request.Id, 405, JsonSerializer.Serialize(new { error = "method_not_allowed" }), null);
        }

        using HttpRequestMessage bridgeRequest = new(method, requestUri);
        // The page's token is forwarded as a header, so the bridge can make its own check as well.
        bridgeRequest.Headers.Add("X-RhinoFrame-Bridge-Token", request.Token);
        if (request.Body is not null)
        {
            // The first Content-Type header, matched case-insensitively, is used. A missing header
            // dictionary or header gives a null Value, and a blank value is replaced below, so
            // both fall back to application/json.
            string contentType = request.Headers?.FirstOrDefault(
                    header => string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Value
                ?? "application/json";
            bridgeRequest.Content = new StringContent(request.Body, Encoding.UTF8);
            bridgeRequest.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                string.IsNullOrWhiteSpace(contentType) ? "application/json" : contentType);
        }

        using HttpResponseMessage bridgeResponse = await _nativeBridgeClient.SendAsync(
            bridgeRequest,
            cancellationToken);
        string body = await bridgeResponse.Content.ReadAsStringAsync(cancellationToken);
        return new NativeBridgeResponse(request.Id, (int)bridgeResponse.StatusCode, body, null);
    }

    private bool TryResolveBridgePath(string? path, out Uri requestUri)
    {
        requestUri = null!;
        // Only absolute paths are accepted. Relative paths such as "api/x" are refused before any
        // URI is built.
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/", StringComparison.Ordinal))
        {
            return false;
        }

        if (!Uri.TryCreate(new Uri(_bridge.BaseUrl), path, out Uri? candidate)
            || !string.Equals(candidate.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(candidate.Host, "127.0.0.1", StringComparison.Ordinal)
            || candidate.Port != _bridge.Port)
        {
            return false;
        }

        requestUri = candidate;
        return true;
    }

    private void DispatchNativeBridgeResponse(NativeBridgeResponse response)
    {
        if (_disposed)
        {
            return;
        }

        // Serialising twice turns the camelCase JSON object into a quoted, escaped JSON string
        // literal. The page callback therefore receives the text
        // {"id":…,"status":…,"body":…,"error":…} as a string argument.
        string payload = JsonSerializer.Serialize(JsonSerializer.Serialize(response, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }));
        // The optional call means nothing happens if the page has not defined the callback.
        string script = $"window.{NativeBridgeResponseCallback}?.({payload});";
        // ExecuteScript is queued onto the Eto UI thread. _disposed is checked again because the
        // panel may be disposed before the queued action runs.
        Application.Instance.AsyncInvoke(() =>
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                _webView.ExecuteScript(script);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("RhinoFrame native bridge response failed: " + ex.Message);
            }
        });
    }

    private void InitializePlatformWebView()
    {
        _webView.MessageReceived += OnNativeBridgeMessageReceived;
    }

    private void DisposePlatformWebView()
    {
        _webView.MessageReceived -= OnNativeBridgeMessageReceived;
        // Cancelling before disposing the client lets awaiting handlers hit the
        // OperationCanceledException filter and exit without replying.
        _nativeBridgeDisposeToken.Cancel();
        _nativeBridgeDisposeToken.Dispose();
        _nativeBridgeClient.Dispose();
    }

    private void OnPlatformWebViewDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
    {
    }

    private static Uri ResolveWebAppUri()
    {
        string? environmentUrl = Environment.GetEnvironmentVariable("RHINOFRAME_WEB_URL");
        // An unset or whitespace-only variable falls back to the default URL. A set value is
        // trimmed before parsing.
        string configuredUrl = string.IsNullOrWhiteSpace(environmentUrl) ? DefaultWebAppUrl : environmentUrl;
        if (!Uri.TryCreate(configuredUrl.Trim(), UriKind.Absolute, out Uri? webAppUri)
            || webAppUri.Scheme != Uri.UriSchemeHttp && webAppUri.Scheme != Uri.UriSchemeHttps)
        {
            // The exception comes out of the panel constructor, so a bad setting stops the panel
            // from being created.
            throw new InvalidOperationException("RHINOFRAME_WEB_URL must be an absolute http or https URL.");
        }

        return webAppUri;
    }

    /// <summary>
    /// Properties are bound case-insensitively from the page's message JSON.
    /// </summary>
    private sealed record NativeBridgeRequest(
        string Type,
        string Id,
        string Token,
        string Path,
        string Method,
        IReadOnlyDictionary<string, string>? Headers,
        string? Body);

    /// <summary>
    /// Status is the bridge's HTTP status code. It is 0 when forwarding threw, and in that case
    /// Error holds the message.
    /// </summary>
    private sealed record NativeBridgeResponse(
        string Id,
        int Status,
        string? Body,
        string? Error);
}

public sealed class RhinoFrameCommand : Command
{
    public override string EnglishName => "RhinoFrame";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The command opens the web-based panel and reports Success without waiting for the page
        // to load.
        Panels.OpenPanel(typeof(RhinoFrameWebPanel));
        return Result.Success;
    }
}

public sealed class RhinoFrameLegacyCommand : Command
{
    public override string EnglishName => "RhinoFrameLegacy";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(typeof(RhinoFramePanel));
        return Result.Success;
    }
}
