/*
 * Drives the panel that the RhinoFrameLegacy command opens, working through its Eto controls
 * inside the shared Rhino session and finding each control by its layout row or its text. All UI
 * changes go through RhinoFixture.Ui. Click then polls the status label until it shows an expected
 * prefix, because capture, render and save finish asynchronously. Every test in the Rhino
 * collection shares the panel and the API server, so selections carry over between tests and each
 * test sets the ones it relies on.
 */
using Eto.Forms;
using RhinoFrame.Plugin;

namespace RhinoFrame.Tests;

/// <summary>The RhinoFrameLegacy command's panel, driven through its Eto controls against the API stand-in.</summary>
[Collection("Rhino")]
public sealed class LegacyPanelTests
{
    /// <summary>
    /// Indices into the provider drop-down, whose entries the first test lists in order.
    /// </summary>
    private const int OpenAi = 2;
    private const int ComfyFal = 3;
    /// <summary>
    /// Static so it survives the per-test instances: the first constructor call fills it before any
    /// test has changed a selection, and the opening test checks it.
    /// </summary>
    private static string? _stateAfterLoad;
    private readonly RhinoFixture _rhino;
    private readonly RhinoFramePanel _panel;
    private readonly List<Control> _rows;
    private readonly List<DropDown> _dropDowns;

    public LegacyPanelTests(RhinoFixture rhino)
    {
        _rhino = rhino;
        _panel = rhino.Run<RhinoFramePanel>("RhinoFrameLegacy");
        _rows = ((DynamicLayout)_panel.Content!).Rows;
        _dropDowns = _panel.Children.OfType<DropDown>().ToList();
        if (_stateAfterLoad is null)
        {
            // Blocks until providers have loaded, since a constructor cannot await.
            RhinoFixture.Eventually(() => Status.Text == "Ready." ? Status.Text : null).GetAwaiter().GetResult();
            _stateAfterLoad = $"{Provider.SelectedIndex} {string.Join(", ", Model.DataStore)} {ContextLabel.Visible} {Hint.Text}";
        }
    }

    /// <summary>
    /// The drop-downs run provider, model, aspect ratio, output size, quality, capture scale, which
    /// is the order Select relies on.
    /// </summary>
    private DropDown Provider => _dropDowns[0];
    private DropDown Model => _dropDowns[1];
    /// <summary>
    /// Status is the last layout row and history the one before it; the context slots are the row
    /// right after their label.
    /// </summary>
    private Label Status => (Label)_rows[^1];
    private Label Hint => _panel.Children.OfType<Label>().Single(label => label.Text!.StartsWith("Output:"));
    private Label ContextLabel => _panel.Children.OfType<Label>().Single(label => label.Text == "Context Images");
    private StackLayout ContextSlots => (StackLayout)_rows[_rows.IndexOf(ContextLabel) + 1];
    private StackLayout History => (StackLayout)_rows[^2];
    private ImageView CaptureImage => _panel.Children.OfType<ImageView>().First();
    private ImageView ResultImage => _panel.Children.OfType<ImageView>().ElementAt(1);

    private Button Button(string text) => _panel.Children.OfType<Button>().First(button => button.Text == text);

    /// <summary>Sets provider, model, aspect ratio, output size, quality and capture scale; returns the output hint.</summary>
    private string Select(int provider = OpenAi, int model = 0, int aspect = 0, int size = 1, int quality = 1, int scale = 1)
    {
        // The defaults give the same hint the panel shows after loading: 1536x864 at Standard with
        // a 1600x900 capture.
        RhinoFixture.Ui(() =>
        {
            // Provider goes first, since changing it replaces the model list that the next index
            // is applied to.
            Provider.SelectedIndex = provider;
            int[] indexes = [model, aspect, size, quality, scale];
            for (var index = 0; index < indexes.Length; index++)
            {
                _dropDowns[index + 1].SelectedIndex = indexes[index];
            }
        });
        return Hint.Text!;
    }

    private Task<string> Click(Button button, string statusPrefix)
    {
        RhinoFixture.Ui(button.PerformClick);
        // Returns as soon as the status starts with the prefix, so a status left over from an
        // earlier click can satisfy it. Tests pass a longer prefix, such as "Captured viewport
        // 3200", where that matters.
        return RhinoFixture.Eventually(() => Status.Text!.StartsWith(statusPrefix) ? Status.Text : null);
    }

    private void Prompt(string text) => RhinoFixture.Ui(() => _panel.Children.OfType<TextArea>().Single().Text = text);

    [Fact]
    public async Task OpeningLoadsProvidersAndFollowsTheSelection()
    {
        // The recorded state is the provider index, the model list, whether the context label
        // shows, and the hint.
        Assert.Equal(
            "2 GPT Image 2, GPT Image 1 False Output: 1536x864 px (1.33 MP) / capture 1600x900 / Standard / est. ~$0.058 / approx 20 credits",
            _stateAfterLoad);
        Assert.Equal(["Stable Diffusion (disabled)", "Ideogram (text only)", "OpenAI", "ComfyUI on fal"], Provider.DataStore);

        Select();
        await Click(Button("Capture Preview"), "Captured viewport 1600x900");
        // Switching to ComfyFal after a capture shows the context image label with two slots and a
        // higher estimate.
        var hint = Select(ComfyFal);
        Assert.Equal(["FLUX Depth"], Model.DataStore);
        Assert.True(ContextLabel.Visible);
        Assert.Equal(2, ContextSlots.Items.Count);
        Assert.EndsWith("/ est. ~$0.067 / approx 23 credits", hint);

        // The two models give different hints. Going back to OpenAi hides the context label and
        // empties its slots.
        Assert.NotEqual(Select(OpenAi, model: 1), Select(OpenAi, model: 0));
        Assert.False(ContextLabel.Visible);
        Assert.Empty(ContextSlots.Items);
    }

    [Fact]
    public async Task CapturePreviewShowsTheViewportAtTheChosenScale()
    {
        // Scale indices 0 and 2 halve and double the 1600x900 capture taken at index 1.
        Select(scale: 0);
        Assert.StartsWith("Captured viewport 800x450 (", await Click(Button("Capture Preview"), "Captured"));
        Assert.Equal(800, CaptureImage.Image!.Width);

        Select(scale: 2);
        Assert.StartsWith("Captured viewport 3200x1800 (", await Click(Button("Capture Preview"), "Captured viewport 3200"));
        Assert.Equal(1800, CaptureImage.Image!.Height);
        Assert.Contains("/ capture 3200x1800 /", Hint.Text);
    }

    [Fact]
    public async Task RenderShowsTheResultAndKeepsRecentResults()
    {
        Select();
        await Click(Button("Capture Preview"), "Captured");
        Prompt("  a timber house at dusk ");

        var status = await Click(Button("Render"), "Completed");

        // The status reads "Completed ", then job_ with 32 hex digits, then the credits;
        // status[10..46] below is that job id.
        Assert.Matches(@"^Completed job_[0-9a-f]{32} \(14 credits\)\.$", status);
        Assert.Equal((1600, 900), (ResultImage.Image!.Width, ResultImage.Image.Height));
        Assert.True(Button("Save Result").Enabled);
        var row = (StackLayout)History.Items[0];
        // The history row shows the trimmed prompt, then provider / model / aspect / credits.
        Assert.Equal(["a timber house at dusk", "OpenAI / GPT Image 2 / 16:9 / 14 credits"],
            row.Children.OfType<Label>().Select(label => label.Text));

        var saved = await Click(Button("Save Result"), "Saved render to ");
        // The saved path sits between the prefix and the final period, and the file's PNG header
        // must give 1600x900.
        Assert.Equal(RhinoFixture.PngSize(await File.ReadAllBytesAsync(saved["Saved render to ".Length..^1])), (1600, 900));
        Assert.Equal("Selected " + status[10..46] + ".", await Click(row.Children.OfType<Button>().First(), "Selected"));

        // Checking the same job five more times still leaves one history row.
        for (var check = 0; check < 5; check++)
        {
            Assert.Equal(status, await Click(Button("Check Result"), "Completed"));
        }

        Assert.Single(History.Items);
    }

    [Fact]
    public async Task RenderNeedsAPromptAndAValidToken()
    {
        Select();
        Prompt(" ");
        Assert.Equal("Enter a prompt first.", await Click(Button("Render"), "Enter"));

        Prompt("a house");
        // The server now expects a token other than the one the plug-in sends. The finally block
        // restores it because later tests share the server.
        _rhino.Api.Token = "another-token";
        try
        {
            Assert.Equal("Render failed: Invalid RhinoFrame API token.", await Click(Button("Render"), "Render failed"));
        }
        finally
        {
            _rhino.Api.Token = "test-token";
        }
    }

    [Fact]
    public async Task OutputSizeFollowsTheRatioOrTheCapture()
    {
        Select();
        await Click(Button("Capture Preview"), "Captured viewport 1600x900");

        // Megapixels are width times height over a million, to two decimals: 1024x1024 is
        // 1,048,576 pixels, shown as 1.05 MP, and 640x1120 gives 0.72.
        Assert.StartsWith("Output: 1024x1024 px (1.05 MP) / capture 1600x900 /", Select(aspect: 1, size: 0));
        Assert.StartsWith("Output: 640x1120 px (0.72 MP)", Select(aspect: 3, size: 0));
        Assert.StartsWith("Output: 3840x2880 px", Select(aspect: 4, size: 3));
        Assert.StartsWith("Output: 2880x3840 px", Select(aspect: 2, size: 3));
        Assert.StartsWith("Output: 2048x1152 px", Select(aspect: 0, size: 2));
    }

    [Fact]
    public async Task CostAndCreditsFollowModelAndQuality()
    {
        Select();
        await Click(Button("Capture Preview"), "Captured viewport 1600x900");

        // Square output at Final costs the most. Provider index 1 has no cost figures, so its hint
        // ends without a price.
        Assert.EndsWith("/ Final / est. ~$0.494 / approx 165 credits", Select(aspect: 1, size: 1, quality: 2));
        Assert.EndsWith("/ Draft / est. ~$0.030 / approx 11 credits", Select(aspect: 1, size: 0, quality: 0));
        Assert.EndsWith("/ Standard / est. ~$0.058 / approx 20 credits", Select(aspect: 0));
        Assert.EndsWith("/ Standard / est. ~$0.059 / approx 20 credits", Select(model: 1));
        Assert.EndsWith("/ Standard / cost estimate unavailable", Select(provider: 1));
    }
}
