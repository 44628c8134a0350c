using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace InitiativeTrack;

/// A TrackWindow as the program starts it, with the page's two ends: what the program said and
/// what the page does. Settings and picked files live in a folder of the test run's own.
sealed class Page : IDisposable
{
    static Page()
    {
        var home = Path.Combine(Path.GetTempPath(), "initiative-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Settings = Path.Combine(home, "config", "GardeLin", "MonstrousInitiative", "settings.json");
        // Links that leave the program are printed, not opened in a browser.
        Environment.SetEnvironmentVariable("BROWSER", "echo");
        // As Program.Main does before any window.
        Velopack.VelopackApp.Build().Run();
    }

    public static readonly string Settings;

    /// <param name="kept">Starts on the settings the last window left, as the next run does.</param>
    public Page(string? url = null, bool kept = false)
    {
        // Otherwise each window starts from no saved settings, as on a first run.
        if (!kept) { File.Delete(Settings); }
        Window = new TrackWindow(url);
        Window.Show();
        Pump();
    }

    public TrackWindow Window { get; }
    public CoreWebView2 Core => Window.Controls.OfType<WebView2>().Single().CoreWebView2!;
    public BarWindow Bar => Window.OwnedForms.OfType<BarWindow>().Single();
    public ContextMenuStrip Menu => Held<ContextMenuStrip>().Single();

    /// The settings file as the window last saved it.
    public static JsonElement Saved => JsonDocument.Parse(File.ReadAllText(Settings)).RootElement;

    /// The messages the program posted to the page, as JSON.
    public List<JsonElement> Posts => Core.Sent.Where(l => l.StartsWith("post ")).Select(l => JsonDocument.Parse(l[5..]).RootElement).ToList();

    /// Posts with a property of that name, newest last.
    public List<JsonElement> Told(string name) => Posts.Where(p => p.TryGetProperty(name, out _)).ToList();

    /// Something the page does, in the stand-in's line format.
    public void Play(string line)
    {
        Core.Play(line);
        Pump();
    }

    public Button Button(string name) => Bar.Controls.OfType<TitleBar>().Single().Controls.OfType<Button>().First(b => b.AccessibleName == name);

    public ToolStripMenuItem Item(string text) => Menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().Single();

    /// A key as the message loop hands it on: first to the key processing, then to the control.
    public static void Press(Control control, Keys key)
    {
        var message = Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
        if (!control.PreProcessMessage(ref message))
        {
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [message]);
        }
        Pump();
    }

    public static void Pump()
    {
        for (var i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
    }

    public void Dispose()
    {
        // The window's timers outlive it: the program ends with its window, a test run goes on.
        foreach (var timer in Held<Timer>()) { timer.Stop(); }
        // A menu left open would stay on the display after its window.
        Menu.Close();
        // Windows closes owned windows with their owner; Mono leaves them open for the next test to find.
        foreach (var owned in Window.OwnedForms) { owned.Close(); }
        Window.Close();
        Window.Dispose();
        Pump();
    }

    /// The window's own parts of a kind, which it keeps to itself.
    IEnumerable<T> Held<T>() => typeof(TrackWindow).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(Window)).OfType<T>();
}
