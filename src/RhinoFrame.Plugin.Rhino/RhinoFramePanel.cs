/*
 * Gives Rhino an Eto panel that turns the active viewport into an AI render through the RhinoFrame
 * API client. The user picks a prompt, provider, model, aspect ratio, output size and quality, and
 * the panel shows a live output-size and cost hint for those choices. Rendering captures the
 * viewport as a PNG or reuses an earlier capture, then uploads it and any attached context images.
 * It then creates a job and polls it until it completes, fails or times out, and shows the
 * downloaded result. Providers must load, which happens on the panel's Load event, before any
 * render can start. The last job id and its history context are kept so Check Result can resume
 * polling by hand, and the newest five results stay in a small history list.
 */
using Eto.Drawing;
using Eto.Forms;
using RhinoFrame.Plugin.Core;
using System.Runtime.InteropServices;

namespace RhinoFrame.Plugin;

[Guid("0F1B7483-2A75-432F-884D-1BFC5B9C78BB")]
public sealed class RhinoFramePanel : Panel
{
    /// <summary>
    /// Index 0 is the Auto entry with null ratios, and the selectors fall back to it when the
    /// dropdown index is out of range. Its entries are built without an OutputSize;
    /// SelectedRenderGeometry fills that in with a `with` copy.
    /// </summary>
    private static readonly IReadOnlyList<AspectRatioOption> AspectRatioOptions =
    [
        new("Auto (match viewport)", null, null, null),
        new("Square 1:1", "1:1", 1, 1),
        new("Portrait 3:4", "3:4", 3, 4),
        new("Story 9:16", "9:16", 9, 16),
        new("Landscape 4:3", "4:3", 4, 3),
        new("Widescreen 16:9", "16:9", 16, 9)
    ];

    /// <summary>
    /// The number is the long edge in pixels. The short edge is derived from the chosen ratio or
    /// capture, so 16:9 at 1536 becomes 1536x864.
    /// </summary>
    private static readonly IReadOnlyList<OutputSizePreset> OutputSizeOptions =
    [
        new("Preview · 1K", 1024),
        new("Standard · 1.5K", 1536),
        new("Large · 2K", 2048),
        new("4K", 3840)
    ];

    /// <summary>
    /// The second value is the string sent to the API and matched by the cost and poll-timeout
    /// switches ("low", "medium", "high").
    /// </summary>
    private static readonly IReadOnlyList<QualityOption> QualityOptions =
    [
        new("Draft", "low"),
        new("Standard", "medium"),
        new("Final", "high")
    ];

    /// <summary>
    /// Owns its own HttpClient, created in the constructor with options read from the environment.
    /// </summary>
    private readonly RhinoFrameApiClient _apiClient;
    private readonly TextArea _prompt;
    private readonly DropDown _provider;
    private readonly DropDown _model;
    private readonly DropDown _aspectRatio;
    private readonly DropDown _outputSize;
    private readonly DropDown _quality;
    private readonly Label _outputHint;
    private readonly DropDown _captureScale;
    private readonly Button _capturePreview;
    private readonly Button _render;
    private readonly Button _checkResult;
    private readonly Button _saveResult;
    private readonly ImageView _captureImage;
    private readonly ImageView _resultImage;
    private readonly Label _contextImagesLabel;
    private readonly StackLayout _contextImages;
    private readonly Label _historyLabel;
    private readonly StackLayout _history;
    private readonly Label _status;
    /// <summary>
    /// Cancelled in Dispose so an in-flight poll loop or Check Result call stops when the panel
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource _disposeToken;
    /// <summary>
    /// Kept parallel to the provider dropdown's DataStore, so a dropdown index maps directly into
    /// this list.
    /// </summary>
    private IReadOnlyList<ProviderDescriptor> _providers = Array.Empty<ProviderDescriptor>();
    /// <summary>
    /// The last viewport capture. The output hint reads its size, and Render uploads it as-is until
    /// Capture Preview replaces it.
    /// </summary>
    private ViewportCaptureResult? _capturedViewport;
    /// <summary>
    /// The four optional context images are all cleared whenever the provider changes, because the
    /// slots are rebuilt for the new provider.
    /// </summary>
    private ContextImageSelection? _lineContext;
    private ContextImageSelection? _depthContext;
    private ContextImageSelection? _materialContext;
    private ContextImageSelection? _styleContext;
    /// <summary>
    /// Bytes of the image currently shown in the result view. Save Result writes these bytes.
    /// </summary>
    private byte[]? _lastResultBytes;
    /// <summary>
    /// Set once a job is created and before polling begins, so Check Result still works after the
    /// poll loop gives up.
    /// </summary>
    private string? _lastJobId;
    private RenderHistoryItem? _lastHistoryContext;
    /// <summary>
    /// Newest first, deduplicated by job id and capped at five entries by AddHistoryItem.
    /// </summary>
    private readonly List<RenderHistoryItem> _renderHistory = [];

    public RhinoFramePanel()
    {
        var options = RhinoFrameApiOptions.FromEnvironment();
        _apiClient = new RhinoFrameApiClient(new System.Net.Http.HttpClient(), options);
        _prompt = new TextArea { Height = 96 };
        _provider = new DropDown();
        _model = new DropDown();
        _aspectRatio = new DropDown();
        _outputSize = new DropDown();
        _quality = new DropDown();
        _outputHint = new Label { Text = "Output: choose an aspect ratio." };
        _captureScale = new DropDown();
        _capturePreview = new Button { Text = "Capture Preview" };
        _render = new Button { Text = "Render" };
        _checkResult = new Button { Text = "Check Result", Enabled = false };
        _saveResult = new Button { Text = "Save Result", Enabled = false };
        _captureImage = new ImageView();
        _resultImage = new ImageView();
        _contextImagesLabel = new Label { Text = "Context Images" };
        _contextImages = new StackLayout { Orientation = Orientation.Vertical, Spacing = 6 };
        _historyLabel = new Label { Text = "Recent Results", Visible = false };
        _history = new StackLayout { Orientation = Orientation.Vertical, Spacing = 6, Visible = false };
        _status = new Label { Text = "Connect to local RhinoFrame API to load providers." };
        _disposeToken = new CancellationTokenSource();

        // Each dropdown shows only the labels. The matching option is found later by index into
        // the static lists, which is why the Selected* helpers bounds-check the index.
        _aspectRatio.DataStore = AspectRatioOptions.Select(item => item.Label).ToList();
        _aspectRatio.SelectedIndex = 0;
        _outputSize.DataStore = OutputSizeOptions.Select(item => item.Label).ToList();
        // Index 1 is the 1536 preset, and the same index is the fallback in
        // SelectedOutputSizePreset.
        _outputSize.SelectedIndex = 1;
        _quality.DataStore = QualityOptions.Select(item => item.Label).ToList();
        // Index 1 is "medium", matching the fallback in SelectedQuality.
        _quality.SelectedIndex = 1;
        _captureScale.DataStore = new[] { "1x", "2x", "4x" };
        // Index 1 maps to a 2x scale in SelectedCaptureScale.
        _captureScale.SelectedIndex = 1;
        _captureImage.Size = new Size(320, 180);
        _resultImage.Size = new Size(320, 180);

        // Changing the provider rebuilds the model list and the context slots. Every other
        // selector only refreshes the output hint.
        _provider.SelectedIndexChanged += (_, _) => SyncModelList();
        _model.SelectedIndexChanged += (_, _) => RefreshOutputHint();
        _aspectRatio.SelectedIndexChanged += (_, _) => RefreshOutputHint();
        _outputSize.SelectedIndexChanged += (_, _) => RefreshOutputHint();
        _quality.SelectedIndexChanged += (_, _) => RefreshOutputHint();
        _captureScale.SelectedIndexChanged += (_, _) => RefreshOutputHint();
        _capturePreview.Click += (_, _) => CapturePreview();
        // The async handlers are awaited inside the lambda. Each method catches its own exceptions
        // and writes them to the status label, so failures surface there.
        _render.Click += async (_, _) => await RenderActiveViewportAsync();
        _checkResult.Click += async (_, _) => await CheckLastJobAsync();
        _saveResult.Click += (_, _) => SaveResultImage();

        var layout = new DynamicLayout
        {
            Padding = 12,
            Spacing = new Size(8, 8)
        };

        layout.Rows.Add(new Label { Text = "Prompt" });
        layout.Rows.Add(_prompt);
        layout.Rows.Add(new Label { Text = "Provider" });
        layout.Rows.Add(_provider);
        layout.Rows.Add(new Label { Text = "Model" });
        layout.Rows.Add(_model);
        layout.Rows.Add(new Label { Text = "Aspect Ratio" });
        layout.Rows.Add(_aspectRatio);
        layout.Rows.Add(new Label { Text = "Output Size" });
        layout.Rows.Add(_outputSize);
        layout.Rows.Add(new Label { Text = "Render Quality" });
        layout.Rows.Add(_quality);
        layout.Rows.Add(_outputHint);
        layout.Rows.Add(new Label { Text = "Capture" });
        layout.Rows.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { _captureScale, _capturePreview }
        });
        layout.Rows.Add(new Label { Text = "Viewport Capture" });
        layout.Rows.Add(_captureImage);
        layout.Rows.Add(_contextImagesLabel);
        layout.Rows.Add(_contextImages);
        layout.Rows.Add(new Label { Text = "Render Result" });
        layout.Rows.Add(_resultImage);
        layout.Rows.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items = { _render, _checkResult, _saveResult }
        });
        layout.Rows.Add(_historyLabel);
        layout.Rows.Add(_history);
        layout.Rows.Add(_status);

        Content = layout;

        // Providers are fetched only when the panel loads. Until then _providers is empty and
        // Render stops at "Choose a provider first."
        Load += async (_, _) => await LoadProvidersAsync();
    }

    /// <summary>
    /// Fills the provider dropdown and preselects the first provider that ProviderCatalog reports
    /// as image-to-image, or none (index -1) if there is none. Setting SelectedIndex raises
    /// SyncModelList through the event, and the explicit call repeats it. Any failure leaves
    /// _providers as it was and only reports the message.
    /// </summary>
    private async Task LoadProvidersAsync()
    {
        try
        {
            _providers = (await _apiClient.GetProvidersAsync()).Providers;
            _provider.DataStore = _providers.Select(item => item.Label).ToList();
            var selectedProvider = ProviderCatalog.FirstImageToImageProvider(_providers);
            _provider.SelectedIndex = selectedProvider is null ? -1 : _providers.ToList().IndexOf(selectedProvider);
            SyncModelList();
            RefreshOutputHint();
            _status.Text = selectedProvider is null
                ? "No image-to-image providers are available."
                : "Ready.";
        }
        catch (Exception ex)
        {
            _status.Text = "API unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the model dropdown for the current provider. A provider with no models shows a
    /// single "Default" entry, which SelectedModel then maps to null, so the request carries no
    /// model id.
    /// </summary>
    private void SyncModelList()
    {
        var provider = SelectedProvider();
        if (provider is null)
        {
            _model.DataStore = Array.Empty<string>();
            _model.SelectedIndex = -1;
            RefreshOutputHint();
            return;
        }

        _model.DataStore = provider.Models.Count == 0
            ? new[] { "Default" }
            : provider.Models.Select(item => item.Label).ToList();
        _model.SelectedIndex = 0;
        // Called on every provider change. This drops any context images attached for the previous
        // provider.
        SyncContextImageSlots(provider);
        RefreshOutputHint();
    }

    /// <summary>
    /// Validates the provider and prompt, then runs the whole pipeline: capture if needed, upload
    /// the viewport, upload each attached context image, build and create the job, then poll. The
    /// Render button is disabled for the duration and re-enabled in finally. Any exception at any
    /// step, including poll cancellation, lands in the single catch and is shown as "Render
    /// failed".
    /// </summary>
    private async Task RenderActiveViewportAsync()
    {
        var provider = SelectedProvider();
        if (provider is null)
        {
            _status.Text = "Choose a provider first.";
            return;
        }

        var prompt = _prompt.Text?.Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            _status.Text = "Enter a prompt first.";
            return;
        }

        try
        {
            _render.Enabled = false;
            // An earlier Capture Preview is reused unchanged. Only a missing capture triggers a
            // fresh one, so viewport edits after a preview are not sent until the user captures
            // again.
            if (_capturedViewport is null)
            {
                _status.Text = "Capturing active viewport...";
                _capturedViewport = CaptureViewport();
                SetCaptureImage(_capturedViewport);
            }

            var capture = _capturedViewport;
            _status.Text = "Uploading viewport...";
            // Creating the upload comes first and returns the asset id and target. The bytes are
            // then sent against that upload.
            var upload = await _apiClient.CreateUploadAsync("viewport.png", "image/png", capture.PngBytes.Length);
            await _apiClient.UploadAssetContentAsync(upload, capture.PngBytes, "image/png");
            // Uploads run in a fixed order: line, depth, material, style. A null selection returns
            // a null asset id and skips the upload.
            var lineAssetId = await UploadContextImageAsync(_lineContext);
            var depthAssetId = await UploadContextImageAsync(_depthContext);
            var materialAssetId = await UploadContextImageAsync(_materialContext);
            var styleAssetId = await UploadContextImageAsync(_styleContext);

            // Geometry is computed from the capture actually uploaded, so Auto mode matches the
            // uploaded image's size rather than the live viewport.
            var geometry = SelectedRenderGeometry(capture);
            _status.Text = "Creating render job...";
            var selectedModel = SelectedModel(provider);
            // The history entry is prepared now, with empty bytes and job id.
            // TryShowCompletedJobAsync fills those in once a result is downloaded.
            var historyContext = CreateHistoryContext(prompt, provider, selectedModel, geometry);
            var request = RhinoFrameApiClient.BuildDirectApiRequest(
                provider.Id,
                selectedModel?.Id,
                prompt,
                upload.AssetId,
                geometry.AspectRatio,
                geometry.OutputSize,
                SelectedQuality().ApiValue,
                lineAssetId,
                depthAssetId,
                materialAssetId,
                styleAssetId);
            var job = await _apiClient.CreateRenderJobAsync(request, "rhino-" + Guid.NewGuid().ToString("N"));
            // Stored before polling so Check Result can pick the job up if polling times out or
            // fails.
            _lastJobId = job.JobId;
            _lastHistoryContext = historyContext;
            _checkResult.Enabled = true;
            _status.Text = $"Queued {job.JobId} ({job.EstimatedCredits} credits).";
            await PollAndShowResultAsync(job.JobId, historyContext, _disposeToken.Token);
        }
        catch (Exception ex)
        {
            _status.Text = "Render failed: " + ex.Message;
        }
        finally
        {
            _render.Enabled = true;
        }
    }

    /// <summary>
    /// Cancelling before disposing stops pending Task.Delay and API calls that were given this
    /// token.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _disposeToken.Cancel();
            _disposeToken.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns null for index -1, which is the state before providers load or when none matched,
    /// and for any index past the loaded list.
    /// </summary>
    private ProviderDescriptor? SelectedProvider()
    {
        return _provider.SelectedIndex >= 0 && _provider.SelectedIndex < _providers.Count
            ? _providers[_provider.SelectedIndex]
            : null;
    }

    /// <summary>
    /// Null means "let the provider choose". This covers a provider with no models, where the
    /// "Default" entry sits at index 0, and any out-of-range index.
    /// </summary>
    private ProviderModelDescriptor? SelectedModel(ProviderDescriptor provider)
    {
        if (provider.Models.Count == 0 || _model.SelectedIndex < 0)
        {
            return null;
        }

        return _model.SelectedIndex < provider.Models.Count
            ? provider.Models[_model.SelectedIndex]
            : null;
    }

    private AspectRatioOption SelectedRenderGeometry(ViewportCaptureResult capture)
    {
        return SelectedRenderGeometry(capture.Width, capture.Height);
    }

    /// <summary>
    /// A fixed ratio ignores the capture size. For 16:9 with the 1536 preset it yields "16:9" and
    /// "1536x864". Auto derives both the size and the ratio string from the capture. For example,
    /// 1920x1080 at 1536 gives "1536x864", and the GCD of 96 reduces it to "16:9".
    /// </summary>
    private AspectRatioOption SelectedRenderGeometry(int width, int height)
    {
        var selectedRatio = _aspectRatio.SelectedIndex >= 0 && _aspectRatio.SelectedIndex < AspectRatioOptions.Count
            ? AspectRatioOptions[_aspectRatio.SelectedIndex]
            : AspectRatioOptions[0];
        var outputSizePreset = SelectedOutputSizePreset();

        if (selectedRatio.WidthRatio is { } selectedWidth &&
            selectedRatio.HeightRatio is { } selectedHeight)
        {
            var outputSize = OutputSizeFromRatio(selectedWidth, selectedHeight, outputSizePreset.LongEdge);
            return selectedRatio with { OutputSize = outputSize };
        }

        var autoOutputSize = OutputSizeFromCapture(width, height, outputSizePreset.LongEdge);
        return new AspectRatioOption("Auto (match viewport)", AspectRatioFromOutputSize(autoOutputSize), null, null, autoOutputSize);
    }

    /// <summary>
    /// Recomputes the hint line from the current selections. It uses the real capture size when one
    /// exists; otherwise it uses the active viewport times the capture scale. With Auto and no size
    /// available at all, it asks for a preview. A cost is shown only when both the output estimate
    /// and the input estimate are known.
    /// </summary>
    private void RefreshOutputHint()
    {
        var provider = SelectedProvider();
        var model = provider is null ? null : SelectedModel(provider);
        var captureSize = CurrentCaptureDimensions();
        // Without capture dimensions, only a fixed ratio can produce a size, so
        // SelectedFixedRenderGeometry returns null for Auto.
        var geometry = captureSize is { } ? SelectedRenderGeometry(captureSize.Value.Width, captureSize.Value.Height) : SelectedFixedRenderGeometry();
        if (geometry?.OutputSize is null)
        {
            _outputHint.Text = "Output: capture preview first for auto size.";
            return;
        }

        var megapixels = Megapixels(geometry.OutputSize);
        var quality = SelectedQuality();
        var outputCostUsd = EstimateOutputCostUsd(provider, model, geometry.OutputSize, quality.ApiValue);
        var inputCostUsd = captureSize is { } ? EstimateInputImageCostUsd(captureSize.Value.Width, captureSize.Value.Height) : (decimal?)null;
        // Example: output 0.041 plus input 0.033 gives 0.074, which EstimateCredits turns into 25
        // credits.
        var totalCostUsd = outputCostUsd is { } outputCost && inputCostUsd is { } inputCost ? outputCost + inputCost : (decimal?)null;
        var costText = totalCostUsd is { } cost ? $"est. ~${cost:0.000}" : "cost estimate unavailable";
        var creditsText = totalCostUsd is { } totalCost ? $" / approx {EstimateCredits(totalCost)} credits" : string.Empty;
        var captureSuffix = captureSize is { } captureSizeValue
            ? $" / capture {captureSizeValue.Width}x{captureSizeValue.Height}"
            : string.Empty;
        _outputHint.Text =
            $"Output: {geometry.OutputSize} px ({megapixels:0.00} MP){captureSuffix} / {quality.Label} / {costText}{creditsText}";
    }

    /// <summary>
    /// Gives the fixed-ratio geometry without needing any capture size, or null when Auto is
    /// selected.
    /// </summary>
    private AspectRatioOption? SelectedFixedRenderGeometry()
    {
        var selectedRatio = _aspectRatio.SelectedIndex >= 0 && _aspectRatio.SelectedIndex < AspectRatioOptions.Count
            ? AspectRatioOptions[_aspectRatio.SelectedIndex]
            : AspectRatioOptions[0];
        if (selectedRatio.WidthRatio is not { } widthRatio || selectedRatio.HeightRatio is not { } heightRatio)
        {
            return null;
        }

        var outputSize = OutputSizeFromRatio(widthRatio, heightRatio, SelectedOutputSizePreset().LongEdge);
        return selectedRatio with { OutputSize = outputSize };
    }

    private OutputSizePreset SelectedOutputSizePreset()
    {
        return _outputSize.SelectedIndex >= 0 && _outputSize.SelectedIndex < OutputSizeOptions.Count
            ? OutputSizeOptions[_outputSize.SelectedIndex]
            : OutputSizeOptions[1];
    }

    private QualityOption SelectedQuality()
    {
        return _quality.SelectedIndex >= 0 && _quality.SelectedIndex < QualityOptions.Count
            ? QualityOptions[_quality.SelectedIndex]
            : QualityOptions[1];
    }

    /// <summary>
    /// The saved capture wins. Otherwise this predicts the capture size from the active viewport
    /// times the selected scale, with each edge at least 64, so the hint works before any capture.
    /// It returns null when there is no active document, view or viewport.
    /// </summary>
    private Size? CurrentCaptureDimensions()
    {
        if (_capturedViewport is not null)
        {
            return new Size(_capturedViewport.Width, _capturedViewport.Height);
        }

        var viewport = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
        if (viewport?.Size is not { } size)
        {
            return null;
        }

        var scale = SelectedCaptureScale();
        return new Size(Math.Max(size.Width * scale, 64), Math.Max(size.Height * scale, 64));
    }

    /// <summary>
    /// Replaces the stored capture, so the next Render uploads this image. The KB figure uses
    /// integer division.
    /// </summary>
    private void CapturePreview()
    {
        try
        {
            _capturedViewport = CaptureViewport();
            SetCaptureImage(_capturedViewport);
            RefreshOutputHint();
            _status.Text =
                $"Captured viewport {_capturedViewport.Width}x{_capturedViewport.Height} ({_capturedViewport.PngBytes.Length / 1024:N0} KB).";
        }
        catch (Exception ex)
        {
            _status.Text = "Capture failed: " + ex.Message;
        }
    }

    private ViewportCaptureResult CaptureViewport()
    {
        return ViewportCaptureService.CaptureActiveViewportPng(Rhino.RhinoDoc.ActiveDoc, SelectedCaptureScale());
    }

    /// <summary>
    /// Index 0 maps to 1x and index 2 to 4x. Anything else, including -1, maps to 2x, the default.
    /// </summary>
    private int SelectedCaptureScale()
    {
        return _captureScale.SelectedIndex switch
        {
            0 => 1,
            2 => 4,
            _ => 2
        };
    }

    private void SetCaptureImage(ViewportCaptureResult capture)
    {
        SetImage(_captureImage, capture.PngBytes);
    }

    /// <summary>
    /// Also records the bytes for Save Result and enables that button. History rows' View buttons
    /// reuse this method.
    /// </summary>
    private void SetResultImage(byte[] pngBytes)
    {
        _lastResultBytes = pngBytes;
        _saveResult.Enabled = true;
        SetImage(_resultImage, pngBytes);
    }

    private void SaveResultImage()
    {
        if (_lastResultBytes is null)
        {
            _status.Text = "No render result to save yet.";
            return;
        }

        SaveImageBytes(_lastResultBytes);
    }

    /// <summary>
    /// Proposes a timestamped PNG name. A cancelled dialog or blank name returns without touching
    /// the status; write errors are reported rather than thrown.
    /// </summary>
    private void SaveImageBytes(byte[] imageBytes)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save RhinoFrame Render",
            FileName = $"rhinoframe-render-{DateTime.Now:yyyyMMdd-HHmmss}.png"
        };
        dialog.Filters.Add(new FileFilter("PNG Image", ".png"));

        if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        try
        {
            System.IO.File.WriteAllBytes(dialog.FileName, imageBytes);
            _status.Text = "Saved render to " + dialog.FileName + ".";
        }
        catch (Exception ex)
        {
            _status.Text = "Save failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Disposes the previous bitmap before replacing it. A new Bitmap is decoded from the bytes on
    /// every call, so the result view and history thumbnails never share a bitmap instance.
    /// </summary>
    private static void SetImage(ImageView imageView, byte[] imageBytes)
    {
        imageView.Image?.Dispose();
        using var stream = new System.IO.MemoryStream(imageBytes);
        imageView.Image = new Bitmap(stream);
    }

    /// <summary>
    /// Fits the capture's shape to the preset long edge, with the ratio limited to 1:3 through 3:1.
    /// Example: 1920x1080 at 1536 gives a ratio of about 1.778, a height of 864, and "1536x864". A
    /// portrait 1080x1920 gives "864x1536". Non-positive sizes fall back to "1024x1024".
    /// </summary>
    private static string OutputSizeFromCapture(int width, int height, int longEdge)
    {
        if (width <= 0 || height <= 0)
        {
            return "1024x1024";
        }

        var ratio = (double)width / height;
        int outputWidth;
        int outputHeight;
        if (ratio >= 1)
        {
            outputWidth = longEdge;
            outputHeight = RoundToMultipleOf16(longEdge / Math.Min(ratio, 3.0));
        }
        else
        {
            outputHeight = longEdge;
            outputWidth = RoundToMultipleOf16(longEdge * Math.Max(ratio, 1.0 / 3.0));
        }

        outputWidth = Math.Clamp(outputWidth, 512, 3840);
        outputHeight = Math.Clamp(outputHeight, 512, 3840);
        return EnsureProviderValidOutputSize(outputWidth, outputHeight);
    }

    /// <summary>
    /// Same fitting as OutputSizeFromCapture but from integer ratio parts. Example: 3:4 at 1024
    /// gives width 768 and "768x1024". 16:9 at 3840 gives "3840x2160".
    /// </summary>
    private static string OutputSizeFromRatio(int widthRatio, int heightRatio, int longEdge)
    {
        if (widthRatio <= 0 || heightRatio <= 0)
        {
            return "1024x1024";
        }

        int outputWidth;
        int outputHeight;
        if (widthRatio >= heightRatio)
        {
            outputWidth = longEdge;
            outputHeight = RoundToMultipleOf16(longEdge * (double)heightRatio / widthRatio);
        }
        else
        {
            outputHeight = longEdge;
            outputWidth = RoundToMultipleOf16(longEdge * (double)widthRatio / heightRatio);
        }

        outputWidth = Math.Clamp(outputWidth, 512, 3840);
        outputHeight = Math.Clamp(outputHeight, 512, 3840);
        return EnsureProviderValidOutputSize(outputWidth, outputHeight);
    }

    /// <summary>
    /// Grows both edges by 5% per pass until the area reaches 655,360 pixels or an edge hits 3840.
    /// Every edge is already at least 512, and 5% of 512 exceeds half of 16, so each pass grows
    /// both edges. Example: 576x1024 goes to 608x1072 (651,776 pixels) and then to 640x1120, which
    /// is returned.
    /// </summary>
    private static string EnsureProviderValidOutputSize(int width, int height)
    {
        width = RoundToMultipleOf16(width);
        height = RoundToMultipleOf16(height);

        while (width * height < 655_360 && width < 3840 && height < 3840)
        {
            width = RoundToMultipleOf16(width * 1.05);
            height = RoundToMultipleOf16(height * 1.05);
        }

        width = Math.Clamp(width, 512, 3840);
        height = Math.Clamp(height, 512, 3840);
        return $"{width}x{height}";
    }

    /// <summary>
    /// Only one provider/model id pair gets the size- and quality-based formula. Every other model
    /// uses its catalog EstimatedCostUsd when that is positive, and otherwise null, which includes
    /// the case of no model.
    /// </summary>
    private static decimal? EstimateOutputCostUsd(
        ProviderDescriptor? provider,
        ProviderModelDescriptor? model,
        string outputSize,
        string quality)
    {
        if (provider?.Id.Equals("openai", StringComparison.OrdinalIgnoreCase) == true &&
            model?.Id.Equals("gpt-image-2", StringComparison.OrdinalIgnoreCase) == true)
        {
            return EstimateGptImage2OutputCost(outputSize, quality);
        }

        return model is { EstimatedCostUsd: > 0m } ? model.EstimatedCostUsd : null;
    }

    /// <summary>
    /// Near-square sizes, with a long/short edge ratio of at most 1.2, use the higher base and a
    /// 1024x1024 reference; other sizes use the lower base and 1024x1536. The result is never below
    /// the base. Example: 1536x864 at medium has a ratio of about 1.78, base 0.041, and 0.041 ×
    /// 0.84375 ≈ 0.035, so 0.041 is returned.
    /// </summary>
    private static decimal? EstimateGptImage2OutputCost(string outputSize, string quality)
    {
        var parsed = ParseOutputSize(outputSize);
        if (parsed is null)
        {
            return null;
        }

        var outputPixels = parsed.Value.Width * parsed.Value.Height;
        var longEdge = Math.Max(parsed.Value.Width, parsed.Value.Height);
        var shortEdge = Math.Min(parsed.Value.Width, parsed.Value.Height);
        var isLowTokenSize = (double)longEdge / shortEdge <= 1.2;
        var qualityMultiplier = quality switch
        {
            "low" => 0.25m,
            "high" => 4m,
            _ => 1m
        };

        var basePerMegapixelUsd = (isLowTokenSize ? 0.053m : 0.041m) * qualityMultiplier;
        var referencePixels = isLowTokenSize ? 1024m * 1024m : 1024m * 1536m;
        var estimatedCost = basePerMegapixelUsd * (outputPixels / referencePixels);
        return Math.Max(basePerMegapixelUsd, decimal.Round(estimatedCost, 3, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Scales a base figure by capture pixels over a reference count, clamped to between half and
    /// double, so the result lies in 0.017 to 0.068. Example: 3840x2160 gives a factor of about
    /// 0.983 and 0.033.
    /// </summary>
    private static decimal EstimateInputImageCostUsd(int width, int height)
    {
        const decimal referenceViewportPixels = 8434860m;
        var relativeCost = (decimal)Math.Max(width * height, 1) / referenceViewportPixels;
        relativeCost = Math.Clamp(relativeCost, 0.5m, 2m);
        return decimal.Round(0.034m * relativeCost, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Divides the provider cost by the share constant and then by the per-credit price, rounding
    /// up with a minimum of 1. Example: 0.074 / 0.3 ≈ 0.2467, divided by 0.01 is about 24.67,
    /// giving 25.
    /// </summary>
    private static int EstimateCredits(decimal providerCostUsd)
    {
        const decimal revenueWeightedProviderShare = 0.3m;
        const decimal creditRetailUsd = 0.01m;
        var creditValueUsd = providerCostUsd / revenueWeightedProviderShare;
        return Math.Max(1, (int)Math.Ceiling(creditValueUsd / creditRetailUsd));
    }

    /// <summary>
    /// Returns 0 for an unparsable size. For example, "1536x864" becomes 1.327, shown as 1.33.
    /// </summary>
    private static double Megapixels(string outputSize)
    {
        var parsed = ParseOutputSize(outputSize);
        return parsed is null ? 0 : parsed.Value.Width * parsed.Value.Height / 1_000_000.0;
    }

    /// <summary>
    /// Accepts only "WIDTHxHEIGHT" with two positive integers; any other shape gives null.
    /// </summary>
    private static Size? ParseOutputSize(string outputSize)
    {
        var parts = outputSize.Split('x');
        return parts.Length == 2 &&
               int.TryParse(parts[0], out var width) &&
               int.TryParse(parts[1], out var height) &&
               width > 0 &&
               height > 0
            ? new Size(width, height)
            : null;
    }

    /// <summary>
    /// Math.Round here uses the default round-half-to-even. Results are never below 512, so for
    /// example 300 becomes 512 and 604.8 becomes 608.
    /// </summary>
    private static int RoundToMultipleOf16(double value)
    {
        return Math.Max(512, (int)Math.Round(value / 16d) * 16);
    }

    /// <summary>
    /// Reduces the size by its GCD to form the ratio string. Unparsable input falls back to "1:1".
    /// </summary>
    private static string AspectRatioFromOutputSize(string outputSize)
    {
        var parts = outputSize.Split('x');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var width) ||
            !int.TryParse(parts[1], out var height) ||
            width <= 0 ||
            height <= 0)
        {
            return "1:1";
        }

        var divisor = GreatestCommonDivisor(width, height);
        return $"{width / divisor}:{height / divisor}";
    }

    /// <summary>
    /// Euclid's algorithm. Example: (1536, 864) steps through 672, 192 and 96, and returns 96.
    /// </summary>
    private static int GreatestCommonDivisor(int a, int b)
    {
        while (b != 0)
        {
            var next = a % b;
            a = b;
            b = next;
        }

        return Math.Abs(a);
    }

    /// <summary>
    /// The empty bytes, empty job id and zero credits are filled in later with a `with` copy once a
    /// result is downloaded.
    /// </summary>
    private RenderHistoryItem CreateHistoryContext(string prompt, ProviderDescriptor provider, ProviderModelDescriptor? model, AspectRatioOption geometry)
    {
        return new RenderHistoryItem(Array.Empty<byte>(), string.Empty, prompt, provider.Label, model?.Label ?? "Default", geometry.AspectRatio ?? "Auto", 0, DateTimeOffset.Now);
    }

    /// <summary>
    /// Waits one second before each poll and stops on completion (even without a URL), on "failed",
    /// or when the quality-based timeout runs out. The timeout is chosen once at the start from the
    /// current quality selection. Cancellation throws out to the caller's catch.
    /// </summary>
    private async Task PollAndShowResultAsync(string jobId, RenderHistoryItem historyContext, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var timeout = PollTimeoutForSelectedQuality();

        while (DateTimeOffset.UtcNow - startedAt < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

            var job = await _apiClient.GetRenderJobAsync(jobId, cancellationToken);
            if (await TryShowCompletedJobAsync(job, jobId, historyContext, cancellationToken))
            {
                return;
            }

            if (job.Status == "failed")
            {
                _status.Text = "Render failed: " + (job.ErrorMessage ?? "Unknown error");
                return;
            }

            var elapsed = DateTimeOffset.UtcNow - startedAt;
            _status.Text = $"Rendering {jobId}: {job.Status} ({elapsed:mm\\:ss} elapsed)...";
        }

        _status.Text = $"Still rendering {jobId}. Use Check Result in a minute.";
    }

    /// <summary>
    /// Makes a single status check on the last job, using the history context saved at render time.
    /// A completed job is downloaded and added to history; re-adding the same job id replaces its
    /// entry instead of duplicating it.
    /// </summary>
    private async Task CheckLastJobAsync()
    {
        if (string.IsNullOrWhiteSpace(_lastJobId) || _lastHistoryContext is null)
        {
            _status.Text = "No recent job to check.";
            return;
        }

        try
        {
            _checkResult.Enabled = false;
            _status.Text = "Checking " + _lastJobId + "...";
            var job = await _apiClient.GetRenderJobAsync(_lastJobId, _disposeToken.Token);
            if (await TryShowCompletedJobAsync(job, _lastJobId, _lastHistoryContext, _disposeToken.Token))
            {
                return;
            }

            _status.Text = job.Status == "failed"
                ? "Render failed: " + (job.ErrorMessage ?? "Unknown error")
                : $"Still rendering {_lastJobId}: {job.Status}.";
        }
        catch (Exception ex)
        {
            _status.Text = "Check failed: " + ex.Message;
        }
        finally
        {
            _checkResult.Enabled = true;
        }
    }

    /// <summary>
    /// Returns true whenever the job is "completed", so callers stop polling even if no URL came
    /// back. The credits shown and stored prefer the charged amount and fall back to the estimate.
    /// </summary>
    private async Task<bool> TryShowCompletedJobAsync(RenderJobResponse job, string jobId, RenderHistoryItem historyContext, CancellationToken cancellationToken)
    {
        if (job.Status != "completed")
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(job.ResultUrl))
        {
            _status.Text = "Completed " + jobId + ", but no result URL was returned.";
            return true;
        }

        _status.Text = "Downloading result for " + jobId + "...";
        var bytes = await _apiClient.DownloadAsync(job.ResultUrl, cancellationToken);
        SetResultImage(bytes);
        var credits = job.CreditsCharged ?? job.EstimatedCredits;
        AddHistoryItem(historyContext with { Bytes = bytes, JobId = jobId, Credits = credits, CreatedAt = DateTimeOffset.Now });
        _status.Text = $"Completed {jobId} ({credits} credits).";
        return true;
    }

    /// <summary>
    /// Low quality allows 3 minutes, high allows 10, and anything else allows 5.
    /// </summary>
    private TimeSpan PollTimeoutForSelectedQuality()
    {
        return SelectedQuality().ApiValue switch
        {
            "low" => TimeSpan.FromMinutes(3),
            "high" => TimeSpan.FromMinutes(10),
            _ => TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// Removes any entry with the same job id, puts the new item first and trims from the end to
    /// five, then rebuilds the list.
    /// </summary>
    private void AddHistoryItem(RenderHistoryItem item)
    {
        _renderHistory.RemoveAll(existing => existing.JobId == item.JobId);
        _renderHistory.Insert(0, item);
        while (_renderHistory.Count > 5)
        {
            _renderHistory.RemoveAt(_renderHistory.Count - 1);
        }

        RefreshHistory();
    }

    /// <summary>
    /// Releases the bitmaps of the thumbnail views under the history stack before the rows are
    /// discarded, then rebuilds one row per entry. The section is hidden when the history is empty.
    /// </summary>
    private void RefreshHistory()
    {
        foreach (var thumbnail in _history.Children.OfType<ImageView>())
        {
            thumbnail.Image?.Dispose();
        }

        _history.Items.Clear();
        _historyLabel.Visible = _renderHistory.Count > 0;
        _history.Visible = _renderHistory.Count > 0;

        foreach (var item in _renderHistory)
        {
            _history.Items.Add(CreateHistoryRow(item));
        }
    }

    /// <summary>
    /// Prompts longer than 46 characters are cut to 43 plus "...", keeping the preview at 46. View
    /// shows the item as the current result, which also retargets Save Result. Save opens a save
    /// dialog for this item directly.
    /// </summary>
    private Control CreateHistoryRow(RenderHistoryItem item)
    {
        var thumbnail = new ImageView { Size = new Size(96, 54) };
        SetImage(thumbnail, item.Bytes);

        var promptPreview = item.Prompt.Length > 46 ? item.Prompt[..43] + "..." : item.Prompt;
        var metadata = $"{item.Provider} / {item.Model} / {item.AspectRatio} / {item.Credits} credits";
        var view = new Button { Text = "View" };
        var save = new Button { Text = "Save" };

        view.Click += (_, _) =>
        {
            SetResultImage(item.Bytes);
            _status.Text = "Selected " + item.JobId + ".";
        };
        save.Click += (_, _) => SaveImageBytes(item.Bytes);

        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items =
            {
                thumbnail,
                new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 2,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new Label { Text = promptPreview },
                        new Label { Text = metadata },
                        new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { view, save } }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Rebuilds the slot list for the given provider and clears all attached images first. Only
    /// providers that pass SupportsContextImageSlots get slots. Their count is the provider's
    /// maximum number of input images minus the viewport, clamped to 0–4. For example, a maximum of
    /// 3 shows the line and depth slots, and null or 1 shows the "only accepts the viewport image"
    /// note.
    /// </summary>
    private void SyncContextImageSlots(ProviderDescriptor provider)
    {
        _contextImages.Items.Clear();
        ClearContextSelections();
        if (!SupportsContextImageSlots(provider))
        {
            _contextImagesLabel.Visible = false;
            _contextImages.Visible = false;
            return;
        }

        _contextImagesLabel.Visible = true;
        _contextImages.Visible = true;

        var optionalSlots = Math.Clamp((provider.Capabilities.MaxInputImages ?? 1) - 1, 0, 4);
        // The order matters. The first N entries are shown, so line comes before depth, then
        // material, then style.
        var slots = new[]
        {
            CreateContextSlot("Line / edge pass", () => _lineContext, value => _lineContext = value),
            CreateContextSlot("Depth pass", () => _depthContext, value => _depthContext = value),
            CreateContextSlot("Material / clay pass", () => _materialContext, value => _materialContext = value),
            CreateContextSlot("Style reference", () => _styleContext, value => _styleContext = value)
        };

        for (var index = 0; index < optionalSlots; index++)
        {
            _contextImages.Items.Add(slots[index]);
        }

        if (optionalSlots == 0)
        {
            _contextImages.Items.Add(new Label { Text = "This provider only accepts the viewport image." });
        }
    }

    /// <summary>
    /// True when the provider reports depth control, or when its id matches one of two specific
    /// provider ids.
    /// </summary>
    private static bool SupportsContextImageSlots(ProviderDescriptor provider)
    {
        return provider.Capabilities.DepthControl ||
               provider.Id.Equals("comfy_fal", StringComparison.OrdinalIgnoreCase) ||
               provider.Id.Equals("comfy_runpod", StringComparison.OrdinalIgnoreCase);
    }

    private void ClearContextSelections()
    {
        _lineContext = null;
        _depthContext = null;
        _materialContext = null;
        _styleContext = null;
    }

    /// <summary>
    /// Builds one attach/clear row whose selection is stored through the setter into the matching
    /// field. Attaching reads the whole file into memory immediately, so later file changes are not
    /// picked up. Read errors go to the panel status, and the slot keeps its previous selection.
    /// </summary>
    private Control CreateContextSlot(string label, Func<ContextImageSelection?> getSelection, Action<ContextImageSelection?> setSelection)
    {
        var status = new Label { Text = "None" };
        var attach = new Button { Text = "Attach" };
        var clear = new Button { Text = "Clear", Enabled = false };

        attach.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = "Attach " + label, MultiSelect = false };
            dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".webp"));
            if (dialog.ShowDialog(this) != DialogResult.Ok)
            {
                return;
            }

            var path = dialog.FileName;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var selection = new ContextImageSelection(
                    System.IO.File.ReadAllBytes(path),
                    System.IO.Path.GetFileName(path),
                    ContentTypeForFileName(path));
                setSelection(selection);
                status.Text = $"{selection.FileName} ({selection.Bytes.Length / 1024:N0} KB)";
                clear.Enabled = true;
            }
            catch (Exception ex)
            {
                _status.Text = "Attach failed: " + ex.Message;
            }
        };
        clear.Click += (_, _) =>
        {
            setSelection(null);
            status.Text = "None";
            clear.Enabled = false;
        };

        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            Items =
            {
                new Label { Text = label },
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { attach, clear, status } }
            }
        };
    }

    /// <summary>
    /// Uses the same two-step upload as the viewport. It returns the new asset id, or null when
    /// nothing is attached.
    /// </summary>
    private async Task<string?> UploadContextImageAsync(ContextImageSelection? selection)
    {
        if (selection is null)
        {
            return null;
        }

        _status.Text = "Uploading " + selection.FileName + "...";
        var upload = await _apiClient.CreateUploadAsync(selection.FileName, selection.ContentType, selection.Bytes.Length);
        await _apiClient.UploadAssetContentAsync(upload, selection.Bytes, selection.ContentType);
        return upload.AssetId;
    }

    /// <summary>
    /// The extension is matched case-insensitively. Anything not recognised as JPEG or WebP is
    /// labelled PNG.
    /// </summary>
    private static string ContentTypeForFileName(string fileName)
    {
        return System.IO.Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };
    }

    /// <summary>
    /// AspectRatio is the ratio string sent to the API. WidthRatio and HeightRatio are null only
    /// for Auto. OutputSize stays null in the static list and is set on copies.
    /// </summary>
    private sealed record AspectRatioOption(string Label, string? AspectRatio, int? WidthRatio, int? HeightRatio, string? OutputSize = null);
    private sealed record OutputSizePreset(string Label, int LongEdge);
    private sealed record QualityOption(string Label, string ApiValue);
    /// <summary>
    /// An entry for a finished render, holding the downloaded image bytes and the labels shown in
    /// the history row.
    /// </summary>
    private sealed record RenderHistoryItem(byte[] Bytes, string JobId, string Prompt, string Provider, string Model, string AspectRatio, int Credits, DateTimeOffset CreatedAt);
    /// <summary>
    /// An attached context image held fully in memory, with the file name and content type used for
    /// its upload.
    /// </summary>
    private sealed record ContextImageSelection(byte[] Bytes, string FileName, string ContentType);
}
