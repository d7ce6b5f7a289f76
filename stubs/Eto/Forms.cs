// Stand-in for Eto.Forms (part of the Rhino host, not served by NuGet). Controls keep their state and raise their
// events; nothing is shown. Application runs every invoked action on one UI thread, in order.
using System.Collections.Concurrent;
using Eto.Drawing;

namespace Eto.Forms;

public sealed class Application
{
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _thread;

    private Application()
    {
        // The stub starts its own background UI thread, so queued actions end with the process,
        // unlike Eto, where the UI thread is the one the host runs the application loop on.
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public static Application Instance { get; } = new();

    public void AsyncInvoke(Action action) => _queue.Add(action);

    public void Invoke(Action action)
    {
        if (Thread.CurrentThread == _thread)
        {
            action();
            return;
        }

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        AsyncInvoke(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception error)
            {
                done.SetException(error);
            }
        });
        done.Task.GetAwaiter().GetResult();
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Unhandled UI exception: " + error);
            }
        }
    }

    private sealed class UiContext(Application application) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => application.AsyncInvoke(() => callback(state));

        public override void Send(SendOrPostCallback callback, object? state) => application.Invoke(() => callback(state));
    }
}

public enum Orientation
{
    Horizontal,
    Vertical,
}

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Stretch,
}

public enum DialogResult
{
    None,
    Ok,
    Cancel,
}

public abstract class Control : IDisposable
{
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public Size Size { get; set; } = new(-1, -1);

    public int Height
    {
        get => Size.Height;
        set => Size = new Size(Size.Width, value);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposing releases nothing in this stub, unlike Eto, where it frees the platform control
    /// behind the widget.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}

public abstract class Container : Control
{
    protected abstract IEnumerable<Control> Controls { get; }

    /// <summary>Every control inside this one, depth first, in layout order.</summary>
    public IEnumerable<Control> Children =>
        Controls.SelectMany(control => control is Container container ? container.Children.Prepend(control) : [control]);
}

public class Panel : Container
{
    public Control? Content { get; set; }

    public event EventHandler<EventArgs>? Load;

    protected override IEnumerable<Control> Controls => Content is null ? [] : [Content];

    internal void TriggerLoad() => Load?.Invoke(this, EventArgs.Empty);
}

public sealed class StackLayout : Container
{
    public Orientation Orientation { get; set; }
    public int Spacing { get; set; }
    public HorizontalAlignment HorizontalContentAlignment { get; set; }
    public List<Control> Items { get; } = [];

    protected override IEnumerable<Control> Controls => Items;
}

public sealed class DynamicLayout : Container
{
    public int Padding { get; set; }
    public Size Spacing { get; set; }
    public List<Control> Rows { get; } = [];

    protected override IEnumerable<Control> Controls => Rows;
}

public sealed class Label : Control
{
    public string? Text { get; set; }
}

public sealed class TextArea : Control
{
    public string? Text { get; set; }
}

public sealed class Button : Control
{
    public string? Text { get; set; }

    public event EventHandler<EventArgs>? Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public sealed class DropDown : Control
{
    private IEnumerable<object> _dataStore = [];
    private int _selectedIndex = -1;

    public event EventHandler<EventArgs>? SelectedIndexChanged;

    /// <summary>Setting the items clears the selection.</summary>
    public IEnumerable<object> DataStore
    {
        get => _dataStore;
        set
        {
            _dataStore = value.ToList();
            SelectedIndex = -1;
        }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex == value)
            {
                return;
            }

            _selectedIndex = value;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

public sealed class ImageView : Control
{
    public Image? Image { get; set; }
}

public sealed class WebViewLoadedEventArgs : EventArgs;

public sealed class WebViewMessageEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>Keeps its address (printed when set), hands page messages on and keeps the scripts it was asked to run.</summary>
public sealed class WebView : Control
{
    private readonly ConcurrentQueue<string> _executedScripts = new();
    private Uri? _url;

    /// <summary>No page is ever loaded, so this never fires.</summary>
    public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded { add { } remove { } }
    public event EventHandler<WebViewMessageEventArgs>? MessageReceived;

    public Uri? Url
    {
        get => _url;
        set
        {
            _url = value;
            Console.WriteLine("WebView: " + value?.AbsoluteUri);
        }
    }

    public IReadOnlyCollection<string> ExecutedScripts => _executedScripts;

    /// <summary>
    /// No script runs here and nothing comes back, unlike Eto, where ExecuteScript runs the script
    /// in the page and returns its result as a string.
    /// </summary>
    public void ExecuteScript(string script) => _executedScripts.Enqueue(script);

    /// <summary>What the page's <c>postMessage</c> to the host does: the message arrives on the UI thread.</summary>
    public void PostMessageFromPage(string message) =>
        Application.Instance.AsyncInvoke(() => MessageReceived?.Invoke(this, new WebViewMessageEventArgs(message)));
}

public sealed class FileFilter(string name, params string[] extensions)
{
    public string Name { get; } = name;
    public string[] Extensions { get; } = extensions;
}

/// <summary>Answers as a person who accepts the suggested name: Ok when a file name is set, else Cancel.</summary>
public abstract class FileDialog
{
    public string? Title { get; set; }
    public string? FileName { get; set; }
    public List<FileFilter> Filters { get; } = [];

    public DialogResult ShowDialog(Control? parent) =>
        string.IsNullOrWhiteSpace(FileName) ? DialogResult.Cancel : DialogResult.Ok;
}

public sealed class SaveFileDialog : FileDialog;

public sealed class OpenFileDialog : FileDialog
{
    public bool MultiSelect { get; set; }
}
