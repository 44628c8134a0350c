// Stand-in for WebView2's core, which is a browser engine Linux cannot have. No page is loaded:
// the page's side is this process's standard streams. Every PostWebMessageAsJson, Navigate and
// ExecuteScriptAsync is written to standard output as one line ("post {...}", "navigate URL",
// "script ..."), and each line read from standard input is something the page does: a JSON object
// is a message it posts, "navigate URL" a link followed, "open URL" a new window asked for,
// "menu" a right click and "zoom 1.25" a new zoom. Tests reach the same two ends through
// Sent and Play.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsNonClientRegionSupportEnabled { get; set; }
}

public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}
public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}
public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
{
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2
{
    /// The page's side for this process: the newest core takes what standard input says.
    static CoreWebView2? current;
    static Thread? reader;
    readonly SynchronizationContext? owner = SynchronizationContext.Current;
    /// The control's zoom, which the page's "zoom" line sets.
    readonly Action<double> zoom;
    int scripts;

    internal CoreWebView2(Action<double> zoom)
    {
        this.zoom = zoom;
        current = this;
        if (reader is not null) { return; }
        reader = new Thread(Listen) { IsBackground = true, Name = "page" };
        reader.Start();
    }

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    /// Every line this program said to the page, as written to standard output.
    public List<string> Sent { get; } = [];

    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
    public event EventHandler<EventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<EventArgs>? ContentLoading;
    public event EventHandler<EventArgs>? NavigationCompleted;
    public event EventHandler<EventArgs>? DOMContentLoaded;

    public void Navigate(string uri)
    {
        Say("navigate " + uri);
        Load(uri);
    }

    public void PostWebMessageAsJson(string json) => Say("post " + json);

    public Task<string> ExecuteScriptAsync(string script)
    {
        Say("script " + script);
        return Task.FromResult("null");
    }

    /// Document scripts only run in a page, so they are kept as ids and nothing more.
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult((++scripts).ToString());
    public void RemoveScriptToExecuteOnDocumentCreated(string id) { }
    public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind access) { }

    /// One thing the page does, in the line format of standard input.
    public void Play(string line)
    {
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        if (line.TrimStart().StartsWith("{")) { WebMessageReceived?.Invoke(this, new(line.Trim())); }
        else if (word == "navigate") { Load(rest); }
        else if (word == "open") { NewWindowRequested?.Invoke(this, new(rest)); }
        else if (word == "menu") { ContextMenuRequested?.Invoke(this, new()); }
        else if (word == "zoom" && double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var factor)) { zoom(factor); }
    }

    /// A load as a real one goes: it may be cancelled as it starts, then the page comes in.
    void Load(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) { return; }
        Source = uri;
        SourceChanged?.Invoke(this, EventArgs.Empty);
        ContentLoading?.Invoke(this, EventArgs.Empty);
        DOMContentLoaded?.Invoke(this, EventArgs.Empty);
        NavigationCompleted?.Invoke(this, EventArgs.Empty);
    }

    void Say(string line)
    {
        Sent.Add(line);
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }

    static void Listen()
    {
        while (Console.In.ReadLine() is { } line)
        {
            if (current is not { } core || line.Trim().Length == 0) { continue; }
            if (core.owner is null) { core.Play(line); }
            else { core.owner.Post(_ => core.Play(line), null); }
        }
    }
}
