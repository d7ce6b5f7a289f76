/*
 * Runs a loopback-only HTTP server inside Rhino so that browser pages from allowed origins can
 * read the active document, capture viewports and layer masks, save files through native dialogs
 * and manage render history. Start picks a port and builds the bridge, and the constructor starts
 * the listener and a background accept loop. Every request then goes through HandleAsync, which
 * applies CORS headers, checks the origin, then checks the per-session token, then dispatches on
 * method and path. Any handler that touches the Rhino document or opens a dialog marshals onto the
 * UI thread and hands its result back through a TaskCompletionSource. Every reply is written as
 * camelCase JSON, and the response is closed afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Eto.Forms;
using RhinoFrame.Plugin.Core;
using Rhino;

namespace RhinoFrame.Plugin;

public sealed class RhinoFrameLocalBridge : IDisposable
{
    /// <summary>
    /// Holds the configured origin plus the hosted origins, stored without trailing slashes and
    /// compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _allowedOrigins;
    private readonly Task _listenTask;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _disposeToken = new();
    private readonly LocalRenderHistoryStore _historyStore = LocalRenderHistoryStore.CreateDefault();

    private RhinoFrameLocalBridge(int port, string allowedOrigin)
    {
        Port = port;
        // The "N" format gives 32 hex digits with no dashes, and clients must send it back
        // verbatim in the token header.
        Token = Guid.NewGuid().ToString("N");
        _allowedOrigins = AllowedOriginsFor(allowedOrigin);
        _listener.Prefixes.Add(BaseUrl);
        // If Start fails, for example because the port was taken, the listener and token source
        // are released and the error is rethrown so the retry loop in Start can try another port.
        try
        {
            _listener.Start();
        }
        catch
        {
            _listener.Close();
            _disposeToken.Dispose();
            throw;
        }

        // The accept loop begins only after the listener is up, so ListenAsync's IsListening check
        // is true on its first pass.
        _listenTask = Task.Run(() => ListenAsync(_disposeToken.Token));
    }

    public int Port { get; }
    public string Token { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public static RhinoFrameLocalBridge Start(string allowedOrigin)
    {
        Exception? lastError = null;
        // Up to 10 attempts are made, because the port that FindFreePort reports is released
        // before HttpListener binds it and another process can claim it in between.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var port = FindFreePort();
            try
            {
                return new RhinoFrameLocalBridge(port, allowedOrigin);
            }
            catch (Exception error)
            {
                lastError = error;
            }
        }

        // Wraps only the last failure; errors from earlier attempts are discarded.
        throw new InvalidOperationException("Could not start RhinoFrame local bridge.", lastError);
    }

    public void Dispose()
    {
        // Cancels first so the accept loop's condition and any in-flight handlers see the
        // cancellation before the listener is stopped.
        _disposeToken.Cancel();
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
        _listener.Close();
        _disposeToken.Dispose();
    }

    /// <summary>
    /// Each accepted context is handed to the thread pool without being awaited, so a slow capture
    /// or an open save dialog does not block the next request.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context, cancellationToken), cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (HttpListenerException)
            {
                break;
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        // CORS headers are added before any early return, so error replies also carry them and the
        // browser can read them.
        AddCorsHeaders(context.Request, context.Response);

        // Preflight is answered before the token check, because a browser preflight does not carry
        // custom headers such as the bridge token. It returns an empty 204 or 403 based only on
        // the origin.
        if (context.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = IsAllowedOrigin(context.Request) ? 204 : 403;
            context.Response.Close();
            return;
        }

        try
        {
            // The origin is checked before the token, so a disallowed origin gets 403 even when it
            // supplies a valid token.
            if (!IsAllowedOrigin(context.Request))
            {
                await WriteJsonAsync(context.Response, 403, new { error = "forbidden_origin" }, cancellationToken);
                return;
            }

            if (!IsAuthorized(context.Request))
            {
                await WriteJsonAsync(context.Response, 401, new { error = "unauthorized" }, cancellationToken);
                return;
            }

            var path = context.Request.Url?.AbsolutePath ?? "/";
            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                await WriteJsonAsync(context.Response, 200, new { ok = true, bridge = "rhinoframe-bridge" }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/rhino/context", StringComparison.OrdinalIgnoreCase))
            {
                var anchor = CurrentDocumentAnchor();
                await WriteJsonAsync(context.Response, 200, new
                {
                    host = "Rhino",
                    hostVersion = RhinoApp.Version.ToString(),
                    documentName = anchor.DocumentName,
                    documentPath = anchor.DocumentPath,
                    documentKey = anchor.DocumentKey
                }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/rhino/layers", StringComparison.OrdinalIgnoreCase))
            {
                var layers = await ListRhinoLayersAsync();
                await WriteJsonAsync(context.Response, 200, layers, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/open-browser", StringComparison.OrdinalIgnoreCase))
            {
                var request = await JsonSerializer.DeserializeAsync<OpenBrowserRequest>(
                    context.Request.InputStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                if (request is null || string.IsNullOrWhiteSpace(request.Url))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_open_browser_request" }, cancellationToken);
                    return;
                }

                // The supplied URL must be absolute or new Uri throws, which falls through to the
                // 500 handler. The port and token are passed to the URI builder and the result is
                // launched in the default browser.
                OpenExternalBrowser(BridgeNavigationUriBuilder.BuildBrowserUri(new Uri(request.Url), Port, Token).AbsoluteUri);
                await WriteJsonAsync(context.Response, 200, new { opened = true }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/capture", StringComparison.OrdinalIgnoreCase))
            {
                // Runs on the UI thread. The PNG bytes are returned inline as a base64 data URL,
                // with byteCount giving the raw, unencoded size.
                var result = await CaptureActiveViewportAsync();
                await WriteJsonAsync(context.Response, 200, new
                {
                    width = result.Width,
                    height = result.Height,
                    byteCount = result.PngBytes.Length,
                    mimeType = "image/png",
                    dataUrl = $"data:image/png;base64,{Convert.ToBase64String(result.PngBytes)}"
                }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/layer-mask", StringComparison.OrdinalIgnoreCase))
            {
                var request = await JsonSerializer.DeserializeAsync<LayerMaskRequest>(
                    context.Request.InputStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                // An empty layerIds list is rejected here with 400, before any UI-thread work
                // starts.
                if (request is null || request.LayerIds.Count == 0)
                {
                    await WriteJsonAsync(context.Response, 400, new
                    {
                        error = "invalid_layer_mask_request",
                        message = "layerIds must contain at least one layer ID."
                    }, cancellationToken);
                    return;
                }
                try
                {
                    var masks = await CaptureLayerMasksAsync(request);
                    await WriteJsonAsync(context.Response, 200, masks, cancellationToken);
                }
                catch (InvalidLayerMaskRequestException error)
                {
                    await WriteJsonAsync(context.Response, 400, new
                    {
                        error = "invalid_layer_mask_request",
                        message = error.Message
                    }, cancellationToken);
                }
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/save-result", StringComparison.OrdinalIgnoreCase))
            {
                var request = await JsonSerializer.DeserializeAsync<SaveResultRequest>(
                    context.Request.InputStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                if (request is null || string.IsNullOrWhiteSpace(request.DataBase64))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_save_result_request" }, cancellationToken);
                    return;
                }

                // A cancelled dialog yields null, which is returned as savedPath: null with status
                // 200 rather than as an error.
                var savedPath = await SaveResultAsync(request);
                await WriteJsonAsync(context.Response, 200, new { savedPath }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/save-workflow-bundle", StringComparison.OrdinalIgnoreCase))
            {
                var request = await JsonSerializer.DeserializeAsync<SaveWorkflowBundleRequest>(
                    context.Request.InputStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                if (request is null || string.IsNullOrWhiteSpace(request.DataBase64))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_save_workflow_bundle_request" }, cancellationToken);
                    return;
                }

                var savedPath = await SaveWorkflowBundleAsync(request);
                await WriteJsonAsync(context.Response, 200, new { savedPath }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/history", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "?limit=10&scope=document" lists up to 10 items filtered to the active
                // document's key, while any other scope value passes null for the document key.
                var limit = ParseLimit(context.Request.Url?.Query);
                var scope = QueryValue(context.Request.Url?.Query, "scope");
                var accountKey = QueryValue(context.Request.Url?.Query, "accountKey");
                var documentKey = string.Equals(scope, "document", StringComparison.OrdinalIgnoreCase)
                    ? CurrentDocumentAnchor().DocumentKey
                    : null;
                await WriteJsonAsync(
                    context.Response,
                    200,
                    new { items = _historyStore.List(limit, documentKey, accountKey) },
                    cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/history", StringComparison.OrdinalIgnoreCase))
            {
                var request = await JsonSerializer.DeserializeAsync<SaveRenderHistoryRequest>(
                    context.Request.InputStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                if (request is null || string.IsNullOrWhiteSpace(request.DataBase64))
                {
                    await WriteJsonAsync(context.Response, 400, new { error = "invalid_history_request" }, cancellationToken);
                    return;
                }

                var anchor = CurrentDocumentAnchor();
                var item = await _historyStore.SaveAsync(
                    request with
                    {
                        DocumentName = anchor.DocumentName,
                        DocumentPath = anchor.DocumentPath,
                        DocumentKey = anchor.DocumentKey
                    },
                    cancellationToken
                );
                await WriteJsonAsync(context.Response, 200, new { item }, cancellationToken);
                return;
            }

            if (context.Request.HttpMethod.Equals("DELETE", StringComparison.OrdinalIgnoreCase) &&
                path.Equals("/history", StringComparison.OrdinalIgnoreCase))
            {
                var scope = QueryValue(context.Request.Url?.Query, "scope");
                var accountKey = QueryValue(context.Request.Url?.Query, "accountKey");
                var documentKey = string.Equals(scope, "document", StringComparison.OrdinalIgnoreCase)
                    ? CurrentDocumentAnchor().DocumentKey
                    : null;
                // Uses the same scope and accountKey rules as GET /history, and returns whatever
                // count the store reports as deleted.
                var deleted = _historyStore.Clear(documentKey, accountKey);
                await WriteJsonAsync(context.Response, 200, new { deleted }, cancellationToken);
                return;
            }

            await WriteJsonAsync(context.Response, 404, new { error = "not_found" }, cancellationToken);
        }
        catch (Exception error)
        {
            // A failed body parse, a bad base64 payload or a faulted UI-thread task all end up
            // here, and the exception message is returned to the caller.
            await WriteJsonAsync(context.Response, 500, new { error = "bridge_error", message = error.Message }, cancellationToken);
        }
    }

    private bool IsAllowedOrigin(HttpListenerRequest request)
    {
        var origin = request.Headers["Origin"];
        return string.IsNullOrWhiteSpace(origin) || _allowedOrigins.Contains(origin.TrimEnd('/'));
    }

    private static readonly string[] HostedBridgeOrigins =
    [
        "https://app.example",
        "https://staging.example"
    ];

    private static HashSet<string> AllowedOriginsFor(string configuredOrigin)
    {
        // A blank configured origin is skipped, which leaves only the hosted origins in the set.
        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(configuredOrigin))
        {
            origins.Add(configuredOrigin.TrimEnd('/'));
        }

        foreach (var origin in HostedBridgeOrigins)
        {
            origins.Add(origin);
        }

        return origins;
    }

    private bool IsAuthorized(HttpListenerRequest request)
    {
        // Ordinal comparison makes the token case-sensitive, and a missing header is null, which
        // never equals the token.
        return string.Equals(request.Headers["X-RhinoFrame-Bridge-Token"], Token, StringComparison.Ordinal);
    }

    private static void OpenExternalBrowser(string url)
    {
        // UseShellExecute hands the URL to the operating system, which opens it with the default
        // handler for its scheme.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private static Task<ViewportCaptureResult> CaptureActiveViewportAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting request handler from resuming inline
        // on the Rhino UI thread when SetResult is called there.
        var completion = new TaskCompletionSource<ViewportCaptureResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                var document = RhinoDoc.ActiveDoc;
                if (document is not null)
                {
                    // Focuses the main window and redraws before capturing, so the captured
                    // viewport reflects the current display. With no active document, null is
                    // passed on to the capture service.
                    RhinoApp.SetFocusToMainWindow(document);
                    document.Views.Redraw();
                }

                completion.SetResult(ViewportCaptureService.CaptureActiveViewportPng(document, 2));
            }
            catch (Exception error)
            {
                // Writes the failure to the Rhino command line as well as faulting the task, so it
                // is visible inside Rhino even though the HTTP caller also gets a 500.
                RhinoApp.WriteLine("RhinoFrame viewport capture failed: " + error.Message);
                completion.SetException(error);
            }
        }));

        return completion.Task;
    }

    private static Task<RhinoLayersResponse> ListRhinoLayersAsync()
    {
        var completion = new TaskCompletionSource<RhinoLayersResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                // Reading layers happens on the UI thread, and any exception faults the task and
                // becomes a 500 in the handler.
                completion.SetResult(RhinoLayerListingService.ListActiveDocumentLayers());
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        }));

        return completion.Task;
    }

    private static Task<LayerMaskResponse> CaptureLayerMasksAsync(LayerMaskRequest request)
    {
        var completion = new TaskCompletionSource<LayerMaskResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                var document = RhinoDoc.ActiveDoc;
                if (document is not null)
                {
                    RhinoApp.SetFocusToMainWindow(document);
                    document.Views.Redraw();
                }

                // Performs the same focus and redraw as the viewport capture so the masks match
                // what is shown on screen.
                completion.SetResult(RhinoLayerMaskCaptureService.CaptureActiveViewportLayerMasks(request));
            }
            catch (ArgumentException error)
            {
                // ArgumentException and KeyNotFoundException are wrapped in
                // InvalidLayerMaskRequestException so the handler can tell request problems (400)
                // apart from other failures (500).
                completion.SetException(new InvalidLayerMaskRequestException(error.Message, error));
            }
            catch (KeyNotFoundException error)
            {
                completion.SetException(new InvalidLayerMaskRequestException(error.Message, error));
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        }));

        return completion.Task;
    }

    private static Task<string?> SaveResultAsync(SaveResultRequest request)
    {
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                // The name comes from the client, is sanitized, and falls back to a timestamped
                // "rhinoframe-render" name when blank.
                var fileName = SafeFileName(request.FileName, "rhinoframe-render", ".png", DateTime.Now);
                var dialog = new SaveFileDialog
                {
                    Title = "Save RhinoFrame Render",
                    FileName = SuggestedDocumentPath(fileName),
                    Filters = { new FileFilter("PNG Image", ".png") }
                };

                // ShowDialog runs modally on the UI thread, so the HTTP request stays pending
                // until the user picks a file or cancels.
                if (dialog.ShowDialog(null) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
                {
                    completion.SetResult(null);
                    return;
                }

                // An invalid base64 payload throws FormatException here, and the task faults
                // before anything is written.
                File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(request.DataBase64));
                completion.SetResult(dialog.FileName);
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        }));

        return completion.Task;
    }

    private static Task<string?> SaveWorkflowBundleAsync(SaveWorkflowBundleRequest request)
    {
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                // Uses the same flow as SaveResultAsync, with a different fallback name, extension
                // and filter.
                var fileName = SafeFileName(
                    request.FileName,
                    "Untitled Workflow",
                    ".rhinoframe",
                    DateTime.Now
                );
                var dialog = new SaveFileDialog
                {
                    Title = "Export RhinoFrame Workflow",
                    FileName = SuggestedDocumentPath(fileName),
                    Filters = { new FileFilter("RhinoFrame Workflow", ".rhinoframe") }
                };

                if (dialog.ShowDialog(null) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
                {
                    completion.SetResult(null);
                    return;
                }

                File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(request.DataBase64));
                completion.SetResult(dialog.FileName);
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        }));

        return completion.Task;
    }

    internal static string SafeFileName(string? fileName, string fallbackBaseName, string extension, DateTime timestamp)
    {
        // The fallback looks like "Untitled Workflow-<yyyyMMdd-HHmmss>.rhinoframe" and uses the
        // caller's timestamp, so tests can pass a fixed time.
        var fallback = $"{fallbackBaseName}-{timestamp:yyyyMMdd-HHmmss}{extension}";
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return fallback;
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        // Control characters, the platform's invalid file-name characters and the Windows-reserved
        // set are all replaced with '-', because the name may come from a browser. Example:
        // "plan/view?" becomes "plan-view-".
        var sanitized = new string(fileName.Select(ch => ch < 32 || invalidChars.Contains(ch) || "<>:\"/\\|?*".Contains(ch) ? '-' : ch).ToArray());
        // The extension check ignores case, so "Shot.PNG" is kept unchanged while "Shot" becomes
        // "Shot.png".
        return sanitized.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? sanitized : sanitized + extension;
    }

    /// <summary>
    /// Puts the suggested file next to the saved active document. With no document, or an unsaved
    /// one, the bare name is returned and the dialog chooses its own folder.
    /// </summary>
    internal static string SuggestedDocumentPath(string fileName)
    {
        var documentPath = RhinoDoc.ActiveDoc?.Path;
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            return fileName;
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(documentPath));
        return string.IsNullOrWhiteSpace(directory)
            ? fileName
            : Path.Combine(directory, fileName);
    }

    /// <summary>
    /// DataBase64 is declared non-null, but the deserializer can still leave it null or blank, so
    /// each handler checks it explicitly.
    /// </summary>
    private sealed record SaveResultRequest(string? FileName, string DataBase64);
    private sealed record SaveWorkflowBundleRequest(string? FileName, string DataBase64);
    private sealed record OpenBrowserRequest(string? Url);
    private sealed record DocumentAnchor(
        string DocumentName,
        string? DocumentPath,
        string DocumentKey);
    private sealed class InvalidLayerMaskRequestException : Exception
    {
        public InvalidLayerMaskRequestException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    private static int ParseLimit(string? query)
    {
        if (!int.TryParse(QueryValue(query, "limit"), out var limit))
        {
            // A missing or non-numeric limit falls back to 25.
            return 25;
        }
        // Keeps the limit within 0 to 50. Example: "limit=200" becomes 50 and "limit=-3" becomes
        // 0.
        return Math.Clamp(limit, 0, 50);
    }

    private static string? QueryValue(string? query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // Pairs without '=' are skipped, the first matching key wins, and both key and value are
        // percent-decoded. Example: "?scope=document&limit=10" with key "scope" returns
        // "document".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }
        return null;
    }

    private static DocumentAnchor CurrentDocumentAnchor()
    {
        var document = RhinoDoc.ActiveDoc;
        // Blank names and paths fall back to "Untitled" and null, and this also happens when no
        // document is open at all.
        var name = string.IsNullOrWhiteSpace(document?.Name) ? "Untitled" : document.Name;
        var path = string.IsNullOrWhiteSpace(document?.Path) ? null : Path.GetFullPath(document.Path);
        // A saved document is keyed by its full path in lower case, so it matches however the path
        // was cased. An unsaved one is keyed by its runtime serial number, which is 0 when there
        // is no document, giving "unsaved:0".
        var key = path is null
            ? $"unsaved:{document?.RuntimeSerialNumber ?? 0}"
            : $"file:{path.ToLowerInvariant()}";
        return new DocumentAnchor(name, path, key);
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int statusCode, object payload, CancellationToken cancellationToken)
    {
        // camelCase naming produces property names such as "savedPath" for C# names and for any
        // PascalCase members of the returned objects.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentEncoding = System.Text.Encoding.UTF8;
        // The content length is set before the body is written, and the response is closed at the
        // end, so each response is sent exactly once through this method.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, cancellationToken);
        response.Close();
    }

    private void AddCorsHeaders(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The request's own Origin is echoed back only when it is non-empty and allowed, and a
        // request with no Origin gets no Allow-Origin header.
        if (IsAllowedOrigin(request) && !string.IsNullOrWhiteSpace(request.Headers["Origin"]))
        {
            response.Headers["Access-Control-Allow-Origin"] = request.Headers["Origin"];
        }
        // "Vary: Origin" is needed because the Allow-Origin value changes from request to request.
        response.Headers["Vary"] = "Origin";
        response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "X-RhinoFrame-Bridge-Token, Content-Type";
        // Answers the private-network preflight header only when the browser asks with "true",
        // letting public pages reach this loopback server.
        if (string.Equals(request.Headers["Access-Control-Request-Private-Network"], "true", StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Access-Control-Allow-Private-Network"] = "true";
        }
        // Browsers may cache a preflight result for 600 seconds.
        response.Headers["Access-Control-Max-Age"] = "600";
    }

    private static int FindFreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port. That port is read and then
        // released in finally, so only the number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }
}
