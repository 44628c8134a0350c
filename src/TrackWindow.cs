using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace InitiativeTrack;

/// <summary>The borderless window that shows the initiative tracker page.</summary>
sealed class TrackWindow : Form, IMessageFilter
{
    const string Home = "https://elvaria.com/program";
    const string Credits = "https://elvaria.com/credits.html";
    const string PickedHost = "picked.example";
    // Sent to the page with the edge, so it knows what this program can do.
    const int Compatibility = 3;
    static readonly string Picked = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GardeLin", "MonstrousInitiative", "Picked");
    static readonly Color Key = Color.FromArgb(1, 2, 3);

    const int gwlExStyle = -20;
    const int exTopmost = 0x8;
    static readonly IntPtr hwndTopmost = new(-1);
    const uint swpNoSize = 0x1, swpNoMove = 0x2, swpNoActivate = 0x10;
    const uint gwHwndNext = 2;
    const int wmNcHitTest = 0x84, wmGetMinMaxInfo = 0x24, wmSizing = 0x214, wmNcLButtonDown = 0xA1;
    const int wmMouseMove = 0x200, wmLButtonDown = 0x201;
    const int wsSysMenu = 0x80000, wsMinimizeBox = 0x20000, wsMaximizeBox = 0x10000;
    const int minimumWidth = 200, minimumHeight = 120;
    const int htLeft = 10, htRight = 11, htTop = 12, htTopLeft = 13, htTopRight = 14, htBottom = 15, htBottomLeft = 16, htBottomRight = 17;

    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint relation);
    [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int ht, uint flags);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

    readonly Settings settings;
    readonly WebView2 web;
    readonly ContextMenuStrip menu;
    readonly ToolStripMenuItem onTop = new("Stay on &Top") { ShortcutKeyDisplayString = "Ctrl+Shift+T" };
    readonly ToolStripMenuItem seeThrough = new("See-Thro&ugh") { ShortcutKeyDisplayString = "Ctrl+Shift+S" };
    readonly ToolStripMenuItem flip = new("Horizontal F&lip") { ShortcutKeyDisplayString = "Ctrl+H" };
    readonly ToolStripMenuItem fullScreen = new("&Full Screen") { ShortcutKeyDisplayString = "F11" };
    readonly ToolStripMenuItem alignStart = new("&Align to Top");
    readonly ToolStripMenuItem alignEnd = new("Align to &Bottom");
    readonly ToolStripMenuItem restart = new("Restart to U&pdate") { Visible = false };
    readonly ToolStripMenuItem version = new() { Enabled = false };
    readonly string? asked;
    readonly Updates updates = new();

    readonly TitleBar bar;
    readonly BarWindow barWindow;
    readonly Button barSize;
    readonly Timer hover = new() { Interval = 150 };
    readonly Timer leaving = new() { Interval = 500 };
    readonly Timer away = new() { Interval = 3000 };
    string? modeScript;
    bool inside, backed, video, onTrack;
    JsonElement? pageSettings;
    SettingsWindow? settingsWindow;
    ColorWindow? colorWindow;
    BackgroundsWindow? backgroundsWindow;
    ShortcutsWindow? shortcutsWindow;
    string? wantedKind;
    Rectangle wantedNear;
    List<Background> backgrounds = [];
    bool listFailed;
    List<string> drawing = [];
    int drawAsk;
    readonly Dictionary<string, Image> pictures = [];
    bool picking;
    int pickRound;
    const string DrawSmallPictures =
        "(async (list, ask) => { const drawn = await Promise.all(list.map(async (url) => { " +
        "try { const bytes = Uint8Array.from(atob(url.slice(url.indexOf(',') + 1)), (c) => c.charCodeAt(0)); " +
        "const bitmap = await createImageBitmap(new Blob([bytes], { type: url.slice(5, url.indexOf(';')) })); " +
        "const canvas = document.createElement('canvas'); canvas.width = bitmap.width; canvas.height = bitmap.height; " +
        "canvas.getContext('2d').drawImage(bitmap, 0, 0); bitmap.close(); return canvas.toDataURL('image/png'); } " +
        "catch (e) { return ''; } })); " +
        "window.chrome.webview.postMessage({ smallPictures: drawn, ask }); })";
    readonly Button barSettings;
    readonly Button barBack;
    readonly Button barMenu;
    Keys caught;
    bool full;
    bool wasMaximized;
    Rectangle before;
    bool moving;
    bool resized;
    bool wasCovered;

    public TrackWindow(string? url)
    {
        settings = Settings.Load();
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Transparent };
        menu = new ContextMenuStrip();
        asked = url;
        Text = "Monstrous Initiative";
        // Taken from the program itself.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = OnScreen(new Rectangle(settings.X, settings.Y, settings.Width, settings.Height));
        BackColor = Key;
        TransparencyKey = Key;
        TopMost = settings.OnTop;
        Controls.Add(web);

        // Shortcuts typed while the page has the focus.
        web.KeyDown += (_, e) =>
        {
            if (!Shortcut(e.KeyData)) { return; }
            e.Handled = true;
            // The key is kept so the matching release can be swallowed too; only one key is
            // tracked at a time.
            caught = e.KeyCode;
        };
        // A release is swallowed too, so it cannot land in the page after it changed.
        web.KeyUp += (_, e) =>
        {
            // A release of any other key reaches the page as usual.
            if (e.KeyCode != caught) { return; }
            e.Handled = true;
            caught = Keys.None;
        };

        onTop.Checked = settings.OnTop;
        onTop.Click += (_, _) => SetOnTop(!TopMost);
        seeThrough.Checked = settings.SeeThrough;
        seeThrough.Click += (_, _) => SetSeeThrough(!settings.SeeThrough);
        flip.Click += (_, _) => Flip();
        var credits = new ToolStripMenuItem("&Credits");
        credits.Click += (_, _) => Process.Start(new ProcessStartInfo(Credits) { UseShellExecute = true });
        var exit = new ToolStripMenuItem("E&xit");
        exit.Click += (_, _) => Close();
        fullScreen.Click += (_, _) => SetFull(!full);
        // Start and end depend on the direction of the window, so it is asked when the menu opens.
        alignStart.Click += (_, _) => Align(settings.Vertical ? "left" : "top");
        alignEnd.Click += (_, _) => Align(settings.Vertical ? "right" : "bottom");
        menu.Opening += (_, _) =>
        {
            alignStart.Text = settings.Vertical ? "&Align to Left" : "&Align to Top";
            alignEnd.Text = settings.Vertical ? "Align to &Right" : "Align to &Bottom";
            alignStart.ShortcutKeyDisplayString = settings.Vertical ? "Ctrl+Left" : "Ctrl+Up";
            alignEnd.ShortcutKeyDisplayString = settings.Vertical ? "Ctrl+Right" : "Ctrl+Down";
            // Every docked edge has a place to align to, so one of these is always ticked.
            alignEnd.Checked = AlignEdge() != "";
            alignStart.Checked = !alignEnd.Checked;
            fullScreen.Checked = full;
            ShowFlipped();
        };
        var settingsItem = new ToolStripMenuItem("&Settings") { ShortcutKeyDisplayString = "Ctrl+Comma" };
        settingsItem.Click += (_, _) => ToggleSettings(new Rectangle(Cursor.Position, Size.Empty));
        // They belong to a tracker, so there is nothing to adjust before one is open.
        menu.Opening += (_, _) => settingsItem.Enabled = pageSettings is not null;
        var backgroundsItem = new ToolStripMenuItem("Back&grounds") { ShortcutKeyDisplayString = "Ctrl+B" };
        backgroundsItem.Click += (_, _) => ToggleBackgrounds(new Rectangle(Cursor.Position, Size.Empty));
        menu.Opening += (_, _) => backgroundsItem.Enabled = pageSettings is not null;
        var shortcutsItem = new ToolStripMenuItem("S&hortcuts");
        shortcutsItem.Click += (_, _) => OpenShortcuts(new Rectangle(Cursor.Position, Size.Empty));
        // Shows which version this folder holds, and offers a new one found since it was installed.
        version.Text = "Version " + updates.Version;
        restart.Click += (_, _) => RestartToUpdate();
        updates.Found += () =>
        {
            restart.Visible = true;
            TellUpdate("ready");
        };
        updates.Downloading += () => TellUpdate("downloading");
        updates.Failed += () => TellUpdate("failed");
        menu.Items.AddRange([settingsItem, backgroundsItem, shortcutsItem, new ToolStripSeparator(), fullScreen,
            onTop, seeThrough, flip, alignStart, alignEnd, new ToolStripSeparator(), credits, exit,
            new ToolStripSeparator(), restart, version]);
        Look.Dress(menu);

        // The bar lives in its own window and reports back through these delegates, so it needs no
        // reference to the fields here.
        bar = new TitleBar(this) { Full = () => full, Pulled = PullFromFull, LeaveFull = () => SetFull(false) };
        barSettings = bar.Add("\uE713", "Settings", false, () =>
            ToggleSettings(barSettings.RectangleToScreen(barSettings.ClientRectangle)));
        // It is turned on only when the page sends its settings list, and off again on every new
        // page.
        barSettings.Enabled = false; // a tracker decides whether it has settings, not the bar
        bar.Add("\uE921", "Minimize", false, () => WindowState = FormWindowState.Minimized);
        barSize = bar.Add("\uE922", "Maximize", false, () =>
        {
            if (full)
            {
                // A full screen window fills its screen already, so resizing it turns full screen off first.
                SetFull(false);
                // Maximizing comes after full screen ends, because SetFull(false) puts back the
                // earlier bounds and state first.
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            }
        });
        bar.Add("\uE8BB", "Close", false, Close, danger: true);
        barMenu = bar.Add("\uE700", "Menu", true, () =>
        {
            // The dropdown dismissed by this same click would otherwise reopen below it.
            if (menu.Visible || Environment.TickCount64 - menuClosedAt < 300) { menu.Close(); }
            else { ShowMenu(barMenu.PointToScreen(new Point(0, barMenu.Height))); }
        });
        menu.Closed += (_, _) => menuClosedAt = Environment.TickCount64;
        // The back address is rebuilt with the current mode, so a change to see-through applies to
        // the home page it opens.
        barBack = bar.Add("\uE72B", "Back", true, () => web.CoreWebView2?.Navigate(WithMode(Home)));
        barBack.Visible = false; // shown only on the tracker
        barWindow = new BarWindow(this, bar);
        // The glyph switches between the maximize and restore icons; it is a separate handler from
        // PlaceBar below, and both run on every resize.
        Resize += (_, _) => barSize.Text = WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922";
        PlaceBar();
        Resize += (_, _) => { PlaceBar(); ShowEdge(); };
        Move += (_, _) => PlaceBar();
        Application.AddMessageFilter(this);
        leaving.Tick += (_, _) =>
        {
            leaving.Stop();
            if (!Bounds.Contains(Cursor.Position)) { ShowFrame(false); }
        };
        // In full screen the bar shows only while the pointer is near it, and hides a while after it leaves.
        away.Tick += (_, _) =>
        {
            away.Stop();
            // The bar is hidden only if nothing still uses it when the three seconds are up; an
            // open menu or the pointer back near the bar keeps it.
            if (full && !menu.Visible && !BarZone().Contains(Cursor.Position)) { barWindow.Visible = false; }
        };
        hover.Tick += (_, _) =>
        {
            var at = Cursor.Position;
            var inWindow = Bounds.Contains(at);
            // In full screen the frame follows the pointer at once, with no grace time, because
            // the window fills its screen and leaving it means the pointer went to another screen.
            if (inWindow || full) { leaving.Stop(); ShowFrame(inWindow); }
            else if (inside && !leaving.Enabled) { leaving.Start(); }
            if (full)
            {
                // An open menu keeps the bar up.
                if (menu.Visible || BarZone().Contains(at))
                {
                    away.Stop();
                    barWindow.Visible = true;
                }
                else if (barWindow.Visible && !away.Enabled) { away.Start(); }
            }
            // The timer ticks every 150 ms, so every seventh tick is about 1.05 seconds apart; the
            // checks below are slower Win32 calls and are not needed more often.
            if (++ticks % 7 != 0) { return; }
            // Roughly once a second, the window stays on top even if another window took its place.
            if (settings.OnTop && (GetWindowLong(Handle, gwlExStyle) & exTopmost) == 0)
            {
                SetWindowPos(Handle, hwndTopmost, 0, 0, 0, 0, swpNoMove | swpNoSize | swpNoActivate);
            }
            if (!settings.Docked) { return; }
            // A full screen program on the same screen changes the area a docked window spans.
            var covered = FullScreen.Covers(Screen.FromRectangle(Bounds), Handle);
            if (covered != wasCovered)
            {
                wasCovered = covered;
                ToEdge();
            }
        };
        hover.Start();
        // Load handlers run in the order added, so the page starts opening before the update check
        // begins.
        Load += async (_, _) => await Open();
        Load += (_, _) => updates.Start();
        ResizeBegin += (_, _) => { moving = true; resized = false; };
        ResizeEnd += (_, _) =>
        {
            moving = false;
            if (full) { return; }
            if (resized) { ToEdge(); }
            else { Moved(); }
            Remember();
        };
        SystemEvents.DisplaySettingsChanged += (_, _) =>
            BeginInvoke(() => { ToEdge(); Remember(); });
        // Docking waits until the window is shown, when its handle and screen are known; in the
        // constructor the bounds are only the remembered ones.
        Shown += (_, _) => ToEdge();
        // Full screen is left before the size is kept, since Remember skips a full screen window
        // and would keep nothing.
        FormClosing += (_, _) => { if (full) { SetFull(false); } Remember(); };
        FormClosed += (_, _) => Application.RemoveMessageFilter(this);
    }

    /// <summary>Opens the wanted page, with whatever WebView2 keeps between runs.</summary>
    async Task Open()
    {
        // The program's own data folder for WebView2.
        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GardeLin", "MonstrousInitiative", "WebView2");
        // A null browser folder means the installed WebView2 runtime is used; the data folder
        // keeps cookies, storage and zoom between runs.
        var environment = await CoreWebView2Environment.CreateAsync(null, local);
        await web.EnsureCoreWebView2Async(environment);

        // The page is the program, so there is no status bar.
        var core = web.CoreWebView2;
        // Default menus stay on so that ContextMenuRequested is raised; the handler below replaces
        // the page's menu with the program's.
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        // No inspector; the tools in use must look like a program, not a web page.
        core.Settings.AreDevToolsEnabled = false;
        // A passthrough window needs the page to declare what is draggable.
        core.Settings.IsNonClientRegionSupportEnabled = true;

        // The folder picked files are copied into.
        Directory.CreateDirectory(Picked);
        // Left over from an earlier run.
        ClearPicked();
        // Only the chosen file is in it, so the page sees no other folder.
        core.SetVirtualHostNameToFolderMapping(PickedHost, Picked,
                CoreWebView2HostResourceAccessKind.Allow);
        // A right click opens the program's own menu instead of the page's.
        core.ContextMenuRequested += (_, e) =>
        {
            e.Handled = true;
            // The menu is shown after the event returns, so WebView2 has finished its own handling
            // before a modal menu loop starts.
            BeginInvoke(() => ShowMenu(Cursor.Position, false));
        };

        // The address is remembered for the next run.
        core.SourceChanged += (_, _) =>
        {
            // Every address change is saved at once, so a crash still reopens the last page.
            settings.Url = core.Source;
            settings.Save();
            onTrack = Uri.TryCreate(core.Source, UriKind.Absolute, out var where)
                && where.AbsolutePath is "/track" or "/track.html";
            barBack.Visible = onTrack;
            ShowState();
        };
        // Only the program's own pages open in here; any other link goes to the browser.
        core.NavigationStarting += (_, e) =>
        {
            if (Ours(e.Uri)) { return; }
            e.Cancel = true;
            Browse(e.Uri);
        };
        // A new window goes the same way: ours open in here, the rest in the browser.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            // Handled with no new window given means no popup opens; our own pages take the
            // current view instead.
            if (Ours(e.Uri)) { core.Navigate(e.Uri); }
            else { Browse(e.Uri); }
        };
        core.WebMessageReceived += (_, e) => Received(e.WebMessageAsJson);
        core.ContentLoading += (_, _) =>
        {
            // A new page has none until it says again, so the old one must not open Settings on its own.
            pageSettings = null;
            barSettings.Enabled = false;
            // The new page reports its own background again.
            backed = video = false;
            wantedKind = null;
            picking = false;
            // Raising the round makes a file dialog opened for the old page drop its answer when
            // it closes.
            pickRound++;
            settingsWindow?.Close();
            colorWindow?.Close();
            backgroundsWindow?.Close();
            shortcutsWindow?.Close();
            ShowState();
        };
        core.NavigationCompleted += (_, _) =>
        {
            // A new page has not heard the edge or the border width yet, so both are sent after
            // each navigation.
            TellEdge(edge);
            TellBand();
        };
        // The clear class is set once the document exists, after the page built its elements.
        core.DOMContentLoaded += (_, _) => ShowClear();
        // This script is added once per WebView2, so it runs on every page before the page's own
        // scripts; the band starts at 0, so nothing is taken as a border until the program says
        // its width.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            // The page covers the window's edges, so it finds the border under the pointer and asks for the resize.
            "(() => { let band = 0; const sheet = document.createElement('style');" +
            "const hit = (e) => { const b = band / devicePixelRatio; return b ? (e.clientY < b ? 'n' : e.clientY >= innerHeight - b ? 's' : '') + (e.clientX < b ? 'w' : e.clientX >= innerWidth - b ? 'e' : '') : ''; };" +
            "window.chrome.webview.addEventListener('message', (e) => { if (e.data && typeof e.data.band === 'number') band = e.data.band; });" +
            "addEventListener('pointermove', (e) => { const h = hit(e); if (!sheet.isConnected) (document.head || document.documentElement).appendChild(sheet); sheet.textContent = h ? '* { cursor: ' + h + '-resize !important; }' : ''; }, true);" +
            // Any other press in the page closes the program's menu.
            "addEventListener('pointerdown', (e) => { if (e.button !== 0) return; const h = hit(e); if (h) { e.preventDefault(); e.stopPropagation(); window.chrome.webview.postMessage({ resize: h }); } else window.chrome.webview.postMessage({ pressed: true }); }, true); })();");
        // The mode script must be in place before the first navigation, or the first page would
        // start without its marks.
        await SetMode();
        // The zoom used last time.
        web.ZoomFactor = settings.Zoom;
        // The border width is in device pixels and the page divides by its pixel ratio, which
        // changes with zoom, so the band is sent again.
        web.ZoomFactorChanged += (_, _) => { settings.Zoom = web.ZoomFactor; settings.Save(); TellBand(); };
        // An address asked for or remembered is used only if it is one of ours.
        var go = asked ?? settings.Url;
        // An address from outside is checked too, so an address passed in cannot open a foreign
        // page inside the window.
        core.Navigate(WithMode(go != null && Ours(go) ? go : Home));
    }

    /// <summary>A page of this program, and not some other page on the same site.</summary>
    static bool Ours(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var where)
        && where.Scheme == Uri.UriSchemeHttps && where.Host == "elvaria.com"
        && where.AbsolutePath is "/program" or "/program.html" or "/track" or "/track.html";

    /// <summary>A link to another site opens in the browser.</summary>
    static void Browse(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var where)
            && (where.Scheme == Uri.UriSchemeHttps || where.Scheme == Uri.UriSchemeHttp))
        {
            // Only web links are passed to the shell, so a page cannot have it start a local
            // program or another scheme.
            Process.Start(new ProcessStartInfo(where.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>The page already has its own way of starting in clear, so the program only asks for it.</summary>
    string WithMode(string url)
    {
        // The fragment is split off first, because UriBuilder would keep it out of the query and
        // put it back in the wrong place.
        var mark = url.IndexOf('#');
        var page = mark < 0 ? url : url[..mark];
        var fragment = mark < 0 ? "" : url[mark..];
        var address = new UriBuilder(page);
        var query = HttpUtility.ParseQueryString(address.Query);
        // An existing window value is replaced, not added beside it, so a rebuilt address never
        // holds two.
        query["window"] = settings.SeeThrough ? "clear" : "program";
        address.Query = query.ToString();
        return address.Uri.AbsoluteUri + fragment;
    }

    /// <summary>Marks every page as shown in the program, and the tracker page also as clear.</summary>
    /// <remarks>
    /// Turning clear off takes effect on the next page, since a page marked clear stays clear.
    /// </remarks>
    async Task SetMode()
    {
        var core = web.CoreWebView2;
        if (core is null) { return; }
        // The old script is removed before the new one is added, or both would run and a page
        // could be marked clear after clear was turned off.
        if (modeScript is not null) { core.RemoveScriptToExecuteOnDocumentCreated(modeScript); }
        modeScript = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(() => { const mark = () => { document.documentElement.classList.add('program');" +
            (settings.SeeThrough ? " if (/^\\/track(\\.html)?$/.test(location.pathname)) document.documentElement.classList.add('clear');" : "") +
            " }; if (document.documentElement) mark(); else new MutationObserver((_, seen) => { if (document.documentElement) { seen.disconnect(); mark(); } }).observe(document, { childList: true }); })();");
    }

    /// <summary>Stay on top, brought to the front of the topmost windows at once.</summary>
    void SetOnTop(bool on)
    {
        TopMost = on;
        // Setting TopMost alone may leave other topmost windows above it; this brings it to the
        // front of that band without moving or focusing it.
        if (on) { SetWindowPos(Handle, hwndTopmost, 0, 0, 0, 0, swpNoMove | swpNoSize | swpNoActivate); }
        onTop.Checked = on;
        settings.OnTop = on;
        settings.Save();
    }

    /// <summary>See-through clears the tracker while the pointer is away from the window.</summary>
    void SetSeeThrough(bool on)
    {
        settings.SeeThrough = on;
        settings.Save();
        // The returned task is not awaited; a failure there leaves the old script in place.
        _ = SetMode(); // takes effect with the next page
        ShowState();
    }

    /// <summary>The page's clear class follows what the window currently shows.</summary>
    void ShowClear() =>
        _ = web.CoreWebView2?.ExecuteScriptAsync("document.documentElement.classList.toggle('clear', " + (Clear() ? "true" : "false") + ")");

    /// <summary>After a move: dropped near an edge, the window docks there; otherwise it undocks.</summary>
    void Moved()
    {
        var at = Cursor.Position;
        var edge = EdgeAt(at);
        if (edge is not null)
        {
            settings.Docked = true;
            DockAt(edge, Screen.FromPoint(at));
        }
        else if (settings.Docked)
        {
            settings.Docked = false;
            ToEdge();
        }
        ShowEdge();
    }

    /// <summary>
    /// The edge a drop point is close enough to, counted from the screen and from its work area.
    /// </summary>
    static string? EdgeAt(Point at)
    {
        var on = Screen.FromPoint(at);
        var screen = on.Bounds;
        var work = on.WorkingArea;
        var nearest = new[]
        {
            (edge: "left", gap: Math.Min(at.X - screen.Left, at.X - work.Left)),
            (edge: "right", gap: Math.Min(screen.Right - 1 - at.X, work.Right - 1 - at.X)),
            (edge: "top", gap: Math.Min(at.Y - screen.Top, at.Y - work.Top)),
            (edge: "bottom", gap: Math.Min(screen.Bottom - 1 - at.Y, work.Bottom - 1 - at.Y)),
        }.MinBy(p => p.gap);
        // Eight pixels at 96 DPI; at 144 DPI the drop must be within 12 pixels.
        return nearest.gap <= 8 * Look.DpiAt(at) / 96 ? nearest.edge : null;
    }

    /// <summary>When the menu and the settings window last closed, so the click that closed them does not reopen them.</summary>
    long menuClosedAt, settingsClosedAt;

    /// <summary>Messages from the page.</summary>
    void Received(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // A border press in the page: a bad name gives 0 and is dropped, and a window that
            // cannot resize ignores it.
            if (document.RootElement.TryGetProperty("resize", out var where))
            {
                var hit = where.GetString() switch
                {
                    "n" => htTop, "s" => htBottom, "w" => htLeft, "e" => htRight, "nw" => htTopLeft, "ne" => htTopRight, "sw" => htBottomLeft, "se" => htBottomRight,
                    _ => 0,
                };
                if (hit != 0 && Resizable()) { StartResize(hit); }
                return;
            }
            if (document.RootElement.TryGetProperty("update", out var step))
            {
                if (step.GetString() == "restart")
                {
                    RestartToUpdate();
                }
                else if (!updates.Installed)
                {
                    TellUpdate("download");
                }
                else if (updates.Ready is not null)
                {
                    TellUpdate("ready");
                }
                else { updates.Need(); }
                return;
            }
            // A press in the page closes the program's menu.
            if (document.RootElement.TryGetProperty("pressed", out _)) { menu.Close(); return; }
            if (document.RootElement.TryGetProperty("pictureKept", out _) ||
                document.RootElement.TryGetProperty("pictureRefused", out _))
            {
                picking = false;
                ClearPicked();
                // Kept clears the dialog's message; refused shows why, in the dialog that asked.
                backgroundsWindow?.Said(document.RootElement.TryGetProperty("pictureKept", out _)
                    ? null : "That file could not be saved. Try a smaller one.");
                return;
            }
            if (document.RootElement.TryGetProperty("picturePlaying", out _)) { MaximizeForBackground(); return; }
            if (document.RootElement.TryGetProperty("backdrop", out var shown))
            {
                backed = shown.GetString() != "color";
                video = shown.GetString() == "video";
                ShowState();
                ShowFlipped();
                backgroundsWindow?.Fill(Backdrop());
                return;
            }
            if (document.RootElement.TryGetProperty("backgrounds", out var found))
            {
                // The failed flag is optional and counts only when it is true.
                Listed(found, document.RootElement.TryGetProperty("failed", out var failed) && failed.GetBoolean());
                return;
            }
            // Only the answer to the latest ask is used.
            if (document.RootElement.TryGetProperty("smallPictures", out var drawn))
            {
                // A late answer to an earlier ask would name pictures of an older list, so it is
                // dropped.
                if (document.RootElement.GetProperty("ask").GetInt32() == drawAsk) { Drawn(drawn); }
                return;
            }
            if (document.RootElement.TryGetProperty("settings", out var page))
            {
                // The element is cloned because the document is disposed when this method ends.
                pageSettings = page.Clone();
                barSettings.Enabled = true;
                settingsWindow?.Fill(pageSettings.Value);
                backgroundsWindow?.Fill(Backdrop());
                ShowFlipped();
                return;
            }
            if (!document.RootElement.TryGetProperty("direction", out var direction)) { return; }
            var vertical = direction.GetString() == "vertical";
            // Turned only when the page's direction differs from the one kept; a message with no
            // room needed and no turn changes nothing.
            var turned = vertical != settings.Vertical;
            // The sizes are read in the old direction, so the current thickness becomes the new
            // length after a turn; in full screen they are the normal window's, kept in before.
            var normal = full ? before.Size : Size;
            var along = settings.Vertical ? normal.Width : normal.Height;
            var across = settings.Vertical ? normal.Height : normal.Width;
            // The page may say how much room its content needs.
            if (document.RootElement.TryGetProperty("need", out var needed)
                && needed.TryGetInt32(out var need) && need > 0)
            {
                // Room needed sets the length along the page's direction, and is used even when
                // the direction did not turn.
                along = need;
            }
            else if (!turned) { return; }
            settings.Vertical = vertical;
            // A maximized window has the whole screen, so the new size waits for the normal one.
            if (WindowState != FormWindowState.Normal) { return; }
            var fit = Screen.FromRectangle(Bounds).WorkingArea;
            var size = vertical
                ? new Size(along, Math.Min(turned ? across : normal.Height, fit.Height))
                : new Size(Math.Min(turned ? across : normal.Width, fit.Width), along);
            // Full screen keeps the new size for the window it gives back when it ends.
            if (full) { before.Size = size; ToEdge(); return; }
            ToEdge(size);
            Remember();
        }
        catch { /* A message that cannot be read is ignored. */ }
    }

    /// <summary>The settings window: the page's own dropdowns, shown where it was asked for rather than at the top-left.</summary>
    /// <param name="near">Where it appears, which is usually the Settings button.</param>
    void ToggleSettings(Rectangle near)
    {
        if (settingsWindow is not null) { settingsWindow.Close(); return; }
        // The click that dismisses it opens it again a moment later, which would put it straight back.
        if (Environment.TickCount64 - settingsClosedAt < 300) { return; }
        if (pageSettings is not { } list) { return; }
        var opened = new SettingsWindow(this, near, Choose);
        opened.FormClosed += (_, _) =>
        {
            // Only this window clears the field, so a later one opened meanwhile is not lost.
            if (settingsWindow == opened) { settingsWindow = null; }
            settingsClosedAt = Environment.TickCount64;
            // A backgrounds ask made from the settings window is dropped with it.
            wantedKind = null;
        };
        opened.Fill(list);
        settingsWindow = opened;
        opened.Show();
    }

    /// <summary>Where the settings window is anchored by the shortcut, so it opens at the Settings button like the click does.</summary>
    Rectangle SettingsNear() =>
        barWindow.Visible ? barSettings.RectangleToScreen(barSettings.ClientRectangle)
            : new Rectangle(Right, Top, 0, 0);

    void OpenShortcuts(Rectangle near)
    {
        shortcutsWindow?.Close();
        var opened = new ShortcutsWindow(this, near);
        opened.FormClosed += (_, _) => { if (shortcutsWindow == opened) { shortcutsWindow = null; } };
        shortcutsWindow = opened;
        opened.Show();
    }

    /// <summary>
    /// The program's shortcuts, whether typed in the program or in the page.
    /// </summary>
    /// <returns>Whether the key was one of ours, so it is kept away from the page as well.</returns>
    public bool Shortcut(Keys keys)
    {
        switch (keys)
        {
            case Keys.F11:
                SetFull(!full);
                return true;
            case Keys.Escape when full:
                SetFull(false);
                return true;
            case Keys.Control | Keys.Up:
                DockTo("top");
                return true;
            case Keys.Control | Keys.Down:
                DockTo("bottom");
                return true;
            case Keys.Control | Keys.Left:
                DockTo("left");
                return true;
            case Keys.Control | Keys.Right:
                DockTo("right");
                return true;
            case Keys.Control | Keys.Oemcomma:
                // Taken even with no settings, so the key never reaches the page.
                if (pageSettings is not null) { ToggleSettings(SettingsNear()); }
                return true;
            case Keys.Control | Keys.B:
                ToggleBackgrounds(SettingsNear());
                return true;
            case Keys.Control | Keys.D1: ChooseBackground("video"); return true;
            case Keys.Control | Keys.D2: ChooseBackground("image"); return true;
            case Keys.Control | Keys.D3: ChooseBackground("color"); return true;
            case Keys.Control | Keys.D4: ChooseBackground("mine"); return true;
            case Keys.Control | Keys.F: ChooseBackground("search"); return true;
            case Keys.Control | Keys.H:
                Flip();
                return true;
            case Keys.Control | Keys.Shift | Keys.T:
                SetOnTop(!TopMost);
                return true;
            case Keys.Control | Keys.Shift | Keys.S:
                SetSeeThrough(!settings.SeeThrough);
                return true;
            // These are the keys Windows uses to open a context menu.
            case Keys.Apps or Keys.F10 or Keys.Shift | Keys.F10:
                // Closed first, so a menu open from the mouse is shown again in the keyboard way.
                menu.Close();
                ShowMenu(barWindow.Visible ? barMenu.PointToScreen(new Point(0, barMenu.Height)) : Location, keyed: true);
                return true;
            default:
                return false;
        }
    }

    void RestartToUpdate()
    {
        // Apply returns true when the update will run after exit, so the window closes to let it.
        if (updates.Apply()) { Close(); return; }
        TellUpdate("failed");
    }

    void TellUpdate(string state)
    {
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { update = state }));
    }

    /// <summary>Asks the page to flip its background.</summary>
    void Flip()
    {
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { flip = "toggle" }));
    }

    /// <summary>Aligns a docked window at once, and an undocked one the next time it docks.</summary>
    void Align(string to)
    {
        // Full screen and undocked windows only keep the choice, since docking now would move
        // them.
        if (settings.Docked && !full) { DockTo(to); }
        else
        {
            settings.Edge = to; // remembered for the next time it docks, without moving anything now
            settings.Save();
            // ToEdge here only sends the edge the page should show; an undocked window does not
            // move.
            ToEdge();
        }
    }

    /// <summary>Docks to an edge of the screen the window is on.</summary>
    void DockTo(string to)
    {
        // The screen is read first, because leaving full screen or maximized can move the window
        // to another screen.
        var on = Screen.FromHandle(Handle);
        if (full) { SetFull(false); } // docking needs the normal window
        if (WindowState != FormWindowState.Normal) { WindowState = FormWindowState.Normal; }
        settings.Docked = true;
        DockAt(to, on);
        PlaceBar();
        ShowEdge();
        Remember();
    }

    /// <summary>Docks to an edge, keeping the window's thickness when its direction turns.</summary>
    void DockAt(string to, Screen on)
    {
        settings.Edge = to;
        var vertical = to is "left" or "right";
        // The thickness is read in the old direction before it changes, so a window 300 thick
        // keeps 300 thick when moved from the top to the left.
        var across = settings.Vertical ? Width : Height;
        settings.Vertical = vertical;
        ToEdge(vertical ? new Size(across, Height) : new Size(Width, across), on);
    }

    /// <summary>Opens the program's menu; opened from the keyboard, it shows the letter underlines at once.</summary>
    void ShowMenu(Point at, bool keyed = false)
    {
        Look.Fit(menu, at);
        menu.Show(at);
        if (!keyed) { return; }
        // Windows hides the letter underlines until a key is pressed in the menu.
        var filterType = typeof(ToolStripManager).GetNestedType("ModalMenuFilter", BindingFlags.NonPublic);
        var filter = filterType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
        filterType?.GetProperty("ShowUnderlines", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(filter, true);
        menu.Invalidate();
    }

    /// <summary>The far edge when the window sits there, otherwise none.</summary>
    string AlignEdge() => settings.Vertical ? (settings.Edge == "right" ? "right" : "") : (settings.Edge == "bottom" ? "bottom" : "");

    void TellEdge(string now)
    {
        // Kept so a later message can resend it; the page is told the direction with it.
        edge = now;
        var direction = settings.Vertical ? "vertical" : "horizontal";
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { edge, direction, compatible = Compatibility }));
    }

    string edge = "";

    void ShowFrame(bool now)
    {
        // Nothing changes when the pointer stays on the same side, which keeps the hover tick from
        // redrawing every 150 ms.
        if (now == inside) { return; }
        inside = now;
        ShowState();
    }

    bool Clear() => settings.SeeThrough && onTrack && !inside;

    /// <summary>
    /// Shows or hides the bar and the page's clear look to match the window.
    /// </summary>
    void ShowState()
    {
        // The bar shows for a framed window that is not full screen; see-through clears it too.
        var now = !Clear() && !full;
        if (now) { PlaceBar(); }
        // In full screen the bar stays only while it is in use.
        barWindow.Visible = now || full && barWindow.Visible &&
            (away.Enabled || menu.Visible || BarZone().Contains(Cursor.Position));
        seeThrough.Checked = settings.SeeThrough;
        ShowClear();
        ShowEdge();
    }

    /// <summary>The title bar and just under it, since a menu is often reached by aiming above what it shows.</summary>
    Rectangle BarZone()
    {
        var bounds = barWindow.Bounds;
        // Half the bar's height is added below; a bar 32 pixels tall gives a zone 48 tall.
        bounds.Height += bounds.Height / 2;
        return bounds;
    }

    /// <summary>Keeps the bar window over this window.</summary>
    void PlaceBar()
    {
        // Before the handle exists the bounds are not final, so the bar waits for it.
        if (IsHandleCreated) { barWindow.Place(Bounds, Resizable() && !settings.Docked); }
    }

    void Remember()
    {
        // Only the normal window's place is kept, so a restart never opens at a maximized or full
        // screen size.
        if (WindowState != FormWindowState.Normal || full) { return; }
        settings.X = Left;
        settings.Y = Top;
        settings.Width = Width;
        settings.Height = Height;
        settings.Save();
    }

    static Rectangle OnScreen(Rectangle wanted)
    {
        foreach (var screen in Screen.AllScreens)
        {
            // Any overlap with a work area is enough, so a window partly off screen stays where it
            // was.
            if (screen.WorkingArea.IntersectsWith(wanted)) { return wanted; }
        }
        var area = Screen.PrimaryScreen!.WorkingArea;
        // A place no screen shows, such as on a screen that was removed, moves to the primary
        // screen, 100 pixels in from its corner.
        return new Rectangle(area.Left + 100, area.Top + 100, wanted.Width, wanted.Height);
    }

    /// <summary>A borderless window still gets the system menu and minimize and maximize.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // Without these styles the taskbar button would not minimize or restore it, and
            // Alt+Space would show no menu.
            parameters.Style |= wsSysMenu | wsMinimizeBox | wsMaximizeBox;
            return parameters;
        }
    }

    /// <summary>The minimum size follows the screen's scaling, and the edge waits for the window.</summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The DPI is known only once the handle exists; at 120 DPI the minimum is 250 by 150.
        MinimumSize = new Size(minimumWidth * Look.Dpi(this) / 96, minimumHeight * Look.Dpi(this) / 96);
        ShowEdge();
        // Topmost takes effect only once the handle exists.
        if (settings.OnTop) { SetWindowPos(Handle, hwndTopmost, 0, 0, 0, 0, swpNoMove | swpNoSize | swpNoActivate); }
    }

    /// <summary>Where the borderless window can be grabbed in each way, since there is no standard frame to do it.</summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == wmNcHitTest)
        {
            // The coordinates are packed into the low and high words of the parameter and are
            // signed, so each is cut to a short; on a monitor left of or above the primary one
            // they are negative, and reading them unsigned would put the point far off the window.
            var at = new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16));
            var hit = Hit(at);
            if (hit != 0) { m.Result = (IntPtr)hit; return; }
        }
        // The base handler runs first so the checks below see the message after Windows and the
        // form have handled it.
        base.WndProc(ref m);
        // A resize, as opposed to a move.
        if (m.Msg == wmSizing) { resized = true; }
        // Maximizing without a border would still spill past the work area into the taskbar.
        if (m.Msg == wmGetMinMaxInfo)
        {
            var on = Screen.FromHandle(Handle);
            // Windows hands a filled structure and reads it back after this message, so it is
            // copied out, changed and written back to the same memory; without the write-back the
            // changes would be lost.
            var limit = Marshal.PtrToStructure<MinMaxInfo>(m.LParam);
            // The maximized position is counted from the monitor's own corner, not the virtual
            // screen's. For a monitor at 1920,0 with a taskbar 48 pixels tall along its top, the
            // work area starts at 1920,48, so this gives 0,48.
            limit.MaxPosition = new Point(on.WorkingArea.Left - on.Bounds.Left, on.WorkingArea.Top - on.Bounds.Top);
            limit.MaxSize = on.WorkingArea.Size;
            Marshal.StructureToPtr(limit, m.LParam, false);
        }
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // The minimum follows the new DPI; a window moved to a screen with another scale is
        // resized to match.
        MinimumSize = new Size(minimumWidth * DeviceDpi / 96, minimumHeight * DeviceDpi / 96);
        // Not while a drag is still moving it.
        if (!moving) { ToEdge(); }
        PlaceBar();
        ShowEdge();
    }
#endif

    /// <summary>How far in from the window's border a drag resizes it.</summary>
    int Edge => 5 * Look.Dpi(this) / 96;

    /// <summary>Only a plain window has borders to drag.</summary>
    bool Resizable() => WindowState == FormWindowState.Normal && !full;

    /// <summary>Which border or corner a screen point is on, or 0.</summary>
    int Hit(Point at)
    {
        if (!Resizable()) { return 0; }
        // The point is turned into window coordinates; for a borderless form these match the outer
        // bounds.
        var inside = PointToClient(at);
        var left = inside.X < Edge;
        var right = inside.X >= Width - Edge;
        var top = inside.Y < Edge;
        var bottom = inside.Y >= Height - Edge;
        // Corners are tested before sides, so a point on both a top and a left band resizes
        // diagonally.
        if (top && left) { return htTopLeft; }
        if (top && right) { return htTopRight; }
        if (bottom && left) { return htBottomLeft; }
        if (bottom && right) { return htBottomRight; }
        if (left) { return htLeft; }
        if (right) { return htRight; }
        if (top) { return htTop; }
        if (bottom) { return htBottom; }
        return 0;
    }

    /// <summary>Hands the drag to Windows as if the border had been pressed.</summary>
    void StartResize(int hit)
    {
        // The press arrives from the page or a child control, which holds the capture at that
        // moment.
        ReleaseCapture();
        // Capture is released first, because a held button would keep the mouse with the current
        // control and the border press would not start Windows' own sizing loop.
        SendMessage(Handle, wmNcLButtonDown, hit, 0);
    }

    /// <summary>Tells the page how wide the border it resizes from is.</summary>
    void TellBand()
    {
        // The page gets 0 when the window cannot be resized, so it sends no resize requests then.
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { band = Resizable() ? Edge : 0 }));
    }

    /// <summary>Rounded corners and a border only where the window can be resized and is not clear.</summary>
    void ShowEdge()
    {
        if (!IsHandleCreated) { return; }
        // A docked window has square corners to fit the screen edge, but can keep a border.
        Look.Corners(Handle, Resizable() && !settings.Docked && !Clear());
        Look.Border(Handle, Resizable() && !Clear());
        TellBand();
    }

    /// <summary>Only a plain window has borders to drag, so a full screen one has none at all.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        // Only moves and presses matter; everything else passes on untouched.
        if (m.Msg != wmMouseMove && m.Msg != wmLButtonDown) { return false; }
        var control = Control.FromHandle(m.HWnd);
        // Messages for other forms, such as the dialogs, are left alone, so their edges are not
        // taken as this window's.
        if (control is null || control.FindForm() != this && control.FindForm() != barWindow) { return false; }
        var hit = Hit(Cursor.Position);
        if (hit == 0) { return false; }
        if (m.Msg == wmLButtonDown)
        {
            StartResize(hit);
            // The press is swallowed, so the control under it does not also get a click.
            return true;
        }
        // The cursor the border would show.
        Cursor.Current = hit is htLeft or htRight ? Cursors.SizeWE
            : hit is htTop or htBottom ? Cursors.SizeNS
            : hit is htTopLeft or htBottomRight ? Cursors.SizeNWSE : Cursors.SizeNESW;
        // The move still goes on to the control, which may set its own cursor afterwards.
        return false;
    }

    /// <summary>Whether this window is on top at a point, given the window hit there.</summary>
    public bool Covers(Point at, IntPtr hit)
    {
        if (!Visible || WindowState == FormWindowState.Minimized) { return false; }
        // The window and its bar count as this window wherever they are hit.
        if (hit == Handle || barWindow.Visible && hit == barWindow.Handle) { return true; }
        if (!Bounds.Contains(at)) { return false; }
        // Empty space, or the desktop itself, which has no window to ask.
        if (hit == IntPtr.Zero || hit == GetDesktopWindow()) { return true; }
        // A window found below this one in the stacking order is covered by it.
        for (var z = GetWindow(Handle, gwHwndNext); z != IntPtr.Zero; z = GetWindow(z, gwHwndNext)) { if (z == hit) { return true; } }
        return false;
    }

    void Choose(string name, string value)
    {
        wantedKind = null;
        // A background kind opens the backgrounds dialog instead of sending the choice to the
        // page.
        if (name == "background" && BackgroundsWindow.Kinds.Any(k => k.kind == value))
        {
            OpenBackgrounds(value, settingsWindow?.Bounds ?? Bounds);
            return;
        }
        if (value == "color")
        {
            // Opened after the settings window has handled the choice.
            var near = settingsWindow?.Bounds ?? Bounds;
            // The color window opens after this call returns, when the settings window has
            // finished handling the click.
            BeginInvoke(() => OpenColor(name, near));
            return;
        }
        Tell(name, value);
    }

    /// <summary>Tells the page an option that was chosen.</summary>
    void Tell(string name, string value)
    {
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { option = new { name, value } }));
    }

    /// <summary>A field of a setting the page reported, or empty.</summary>
    string PageValue(string name, string field = "value")
    {
        if (pageSettings is { } list)
        {
            foreach (var row in list.EnumerateArray())
            {
                // Rows without the name or field, or with a field that is not text, are passed
                // over; the first match wins.
                if (row.TryGetProperty("name", out var n) && n.GetString() == name
                    && row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? "";
                }
            }
        }
        return "";
    }

    /// <summary>The page's own elements, each of which has to be read by the fields on it rather than by position.</summary>
    /// <param name="read">How one element becomes the row the window keeps.</param>
    static List<T> Rows<T>(JsonElement list, Func<JsonElement, T> read)
    {
        var rows = new List<T>();
        foreach (var entry in list.EnumerateArray())
        {
            // Only missing fields and wrong kinds are left out; any other failure still stops the
            // list.
            try { rows.Add(read(entry)); }
            // An element the page did not send well is left out rather than taking the whole list with it.
            catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException) { }
        }
        return rows;
    }

    /// <summary>Puts the window where its state says: over the screen, along its edge, or where it is.</summary>
    /// <param name="wanted">A new size, or null to keep the current one.</param>
    /// <param name="on">The screen to dock on, or null for the one the window is on.</param>
    void ToEdge(Size? wanted = null, Screen? on = null)
    {
        // Full screen takes the whole screen, taskbar included.
        if (full) { Bounds = Screen.FromRectangle(Bounds).Bounds; TellEdge(settings.Edge); return; }
        // An undocked or maximized window only takes the new size, and the page is told the far
        // edge if it sits there.
        if (!settings.Docked || WindowState != FormWindowState.Normal) { if (wanted is { } newSize) { Size = newSize; } TellEdge(AlignEdge()); return; }
        var screen = on ?? Screen.FromRectangle(Bounds);
        // Over the taskbar too while a full screen program covers the screen.
        var work = FullScreen.Covers(screen, Handle) ? screen.Bounds : screen.WorkingArea;
        // An edge not yet chosen goes to the nearer side.
        var center = new Point(Left + Width / 2, Top + Height / 2);
        var size = wanted ?? Size;
        if (settings.Vertical)
        {
            // The thickness is cut to the work area, while the length always fills it.
            var width = Math.Min(size.Width, work.Width);
            bool left = settings.Edge is "left" or "right"
                ? settings.Edge == "left"
                : center.X - work.Left < work.Right - center.X;
            Bounds = new Rectangle(left ? work.Left : work.Right - width, work.Top, width, work.Height);
            // The side is kept, so later calls do not choose again.
            settings.Edge = left ? "left" : "right";
        }
        else
        {
            var height = Math.Min(size.Height, work.Height);
            var top = settings.Edge is "top" or "bottom"
                ? settings.Edge == "top"
                : center.Y - work.Top < work.Bottom - center.Y;
            Bounds = new Rectangle(work.Left, top ? work.Top : work.Bottom - height, work.Width, height);
            settings.Edge = top ? "top" : "bottom";
        }
        TellEdge(settings.Edge);
    }

    /// <summary>Flip is offered only over a background, and ticked as the page reports it.</summary>
    void ShowFlipped()
    {
        flip.Enabled = backed;
        flip.Checked = backed && PageValue("background", "flip") == "on";
    }

    /// <summary>Opens the backgrounds dialog on a kind, near whatever is already open.</summary>
    void ChooseBackground(string kind)
    {
        if (pageSettings is not null)
        {
            OpenBackgrounds(kind, backgroundsWindow?.Bounds ?? settingsWindow?.Bounds ?? SettingsNear());
        }
    }

    /// <summary>Opens the backgrounds dialog on the kind the page shows, or closes it.</summary>
    void ToggleBackgrounds(Rectangle near)
    {
        if (backgroundsWindow is not null)
        {
            backgroundsWindow.Close();
            return;
        }
        if (pageSettings is null) { return; }
        // Color when the page shows none of the kinds.
        var shows = PageValue("background", "shows");
        // A kind the page reports that the dialog does not know opens on color.
        OpenBackgrounds(BackgroundsWindow.Kinds.Any(k => k.kind == shows) ? shows : "color", near);
    }

    /// <summary>Turns an open dialog, or asks the page for the list first.</summary>
    void OpenBackgrounds(string kind, Rectangle near)
    {
        // An open dialog turns to the kind without asking the page again.
        if (backgroundsWindow is not null) { backgroundsWindow.Turn(kind); backgroundsWindow.Activate(); return; }
        wantedKind = kind;
        wantedNear = near;
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { backgrounds = "backgrounds" }));
    }

    /// <summary>The background as the page reported it.</summary>
    Backdrop Backdrop()
    {
        return new Backdrop(
            PageValue("background", "value"),
            PageValue("background", "fit"),
            int.TryParse(PageValue("background", "size"), out var size) ? size : 100,
            PageValue("background", "position"),
            PageValue("background", "flip") == "on",
            int.TryParse(PageValue("background", "speed"), out var speed) ? speed : 100,
            video,
            PageValue("background", "color"),
            PageValue("background", "saved") == "yes");
    }

    /// <summary>Shortcuts typed in the window's own controls.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        Shortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>Keeps the list the page sent, and has its pictures drawn before the dialog opens.</summary>
    void Listed(JsonElement found, bool failed)
    {
        // Nothing is waiting for the list.
        if (wantedKind is null) { return; }
        backgrounds = Rows(found, Background.Read);
        listFailed = failed;
        // Every new list gets a new number, so drawings for an older list are not kept.
        drawAsk++;
        // A picture the page no longer lists is let go.
        foreach (var gone in pictures.Keys.Where(k => backgrounds.All(b => b.Picture != k)).ToList())
        {
            pictures[gone].Dispose();
            pictures.Remove(gone);
        }
        // Pictures are drawn once each, even when several rows share one, and already kept ones
        // are skipped.
        drawing = backgrounds.Select(b => b.Picture).Where(p => p.Length > 0 && !pictures.ContainsKey(p)).Distinct().ToList();
        // Every picture is already drawn.
        if (drawing.Count == 0) { OpenBackgrounds(); return; }
        // All of them in one script.
        web.CoreWebView2?.ExecuteScriptAsync(DrawSmallPictures +
            "(" + JsonSerializer.Serialize(drawing) + "," + drawAsk + ")");
    }

    /// <summary>Keeps the pictures the page drew.</summary>
    void Drawn(JsonElement drawn)
    {
        var done = drawn.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
        // Answers are matched by position to the list that was asked for, and extra entries on
        // either side are ignored.
        for (var i = 0; i < done.Count && i < drawing.Count; i++)
        {
            if (done[i].Length == 0) { continue; } // the page could not draw this one
            try
            {
                var url = done[i];
                // Everything after the first comma is the base64 data.
                using var stream = new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]));
                using var source = Image.FromStream(stream);
                // A copy, so the stream can be closed.
                pictures[drawing[i]] = new Bitmap(source);
            }
            catch { /* Left without a picture. */ }
        }
        OpenBackgrounds();
    }

    /// <summary>Opens the dialog that was asked for, once its pictures are ready.</summary>
    void OpenBackgrounds()
    {
        if (wantedKind is not { } kind) { return; }
        // Cleared first, so a second answer for the same ask opens nothing.
        wantedKind = null;
        // One already open is turned rather than replaced.
        if (backgroundsWindow is not null) { backgroundsWindow.Turn(kind); backgroundsWindow.Activate(); return; }
        var opened = new BackgroundsWindow(this, wantedNear, kind, Backdrop(), backgrounds, pictures, listFailed,
            Tell,
            id => { Tell("background", id); MaximizeForBackground(); },
            () => BeginInvoke(PickFile));
        opened.FormClosed += (_, _) => { if (backgroundsWindow == opened) { backgroundsWindow = null; } };
        backgroundsWindow = opened;
        opened.Show();
    }

    /// <summary>A background shows maximized, or once full screen ends.</summary>
    void MaximizeForBackground()
    {
        // In full screen the choice is kept, and the window maximizes once full screen ends.
        if (full) { wasMaximized = true; return; }
        if (WindowState == FormWindowState.Maximized) { return; }
        var dialog = backgroundsWindow;
        // The dialog is held while the window maximizes, so the state change does not close or
        // move it.
        dialog?.Hold(true);
        try { WindowState = FormWindowState.Maximized; }
        finally { dialog?.Hold(false); }
        if (dialog is not null && !dialog.IsDisposed) { dialog.Activate(); } // back to the dialog
    }

    /// <summary>Removes the files picked before.</summary>
    static void ClearPicked()
    {
        // Files still open, such as one the page is playing, cannot be deleted and are left for
        // the next clear.
        foreach (var stale in Directory.GetFiles(Picked))
        {
            try { File.Delete(stale); }
            catch { /* Tried again next time. */ }
        }
    }

    /// <summary>Lets the GM pick a file, copies it where the page can read it, and hands the page its address.</summary>
    async void PickFile()
    {
        // Only one file dialog at a time, and none before the page exists.
        if (web.CoreWebView2 is null || picking) { return; }
        picking = true;
        // The round is kept so an answer can be matched to the page that asked.
        var round = pickRound;
        var dialog = new OpenFileDialog
        {
            Title = "Choose File",
            Filter = "Images and Videos|*.png;*.jpg;*.jpeg;*.webp;*.avif;*.gif;*.bmp;*.svg;*.mp4;*.mov;*.webm;*.m4v|All Files|*.*",
        };
        try
        {
            // The backgrounds dialog owns the file dialog while it is open.
            var owner = backgroundsWindow;
            owner?.Hold(true);
            DialogResult result;
            // A blocking dialog, owned by the backgrounds dialog when it is open so it stays above
            // it.
            try { result = dialog.ShowDialog(owner ?? (IWin32Window)this); }
            finally { owner?.Hold(false); }
            if (result != DialogResult.OK)
            {
                if (round == pickRound) { picking = false; } // not when the page moved on meanwhile
                return;
            }
            if (round != pickRound) { return; } // the page moved on while the dialog was open, so this answer has nothing left to go to
            var from = dialog.FileName;
            // A new name each time, so the page does not show a cached copy of an earlier file
            // under the same address.
            var name = "picture" + Environment.TickCount64 + Path.GetExtension(from).ToLowerInvariant();
            var to = Path.Combine(Picked, name);
            var kept = false;
            try
            {
                // Copied off the UI thread, since a large file takes a while.
                await Task.Run(() =>
                {
                    // Emptied first, so the folder holds at most the one file the page is given.
                    ClearPicked(); // only the file picked this time stays
                    File.Copy(from, to);
                });
                kept = true;
            }
            catch { /* The file is gone or the disk has no room. */ }
            if (kept && round == pickRound)
            {
                // The name is escaped, since the extension comes from the file and may hold any
                // character.
                web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { open = "https://" + PickedHost + "/" + Uri.EscapeDataString(name) }));
                return; // picking is cleared when the page answers that it kept or refused it
            }
            // A copy nobody will use is removed.
            try { File.Delete(to); } catch { }
            if (round != pickRound) { return; } // the page moved on
            picking = false;
            backgroundsWindow?.Said("That file could not be copied. Check that it still exists and the disk has room, then choose it again.");
        }
        finally { dialog.Dispose(); }
    }

    /// <summary>The color dialog, over the settings dialog like the page's dialog it replaces.</summary>
    void OpenColor(string name, Rectangle near)
    {
        colorWindow?.Close();
        var opened = new ColorWindow(this, near, PageValue(name), code => Choose(name, code));
        opened.FormClosed += (_, _) => { if (colorWindow == opened) { colorWindow = null; } };
        colorWindow = opened;
        opened.Show();
    }

    /// <summary>
    /// Full screen covers the whole screen; leaving it brings back the window as it was.
    /// </summary>
    /// <param name="on">True for full screen, false to bring the window back.</param>
    void SetFull(bool on)
    {
        if (on == full) { return; }
        if (on)
        {
            // Only the normal bounds are kept, so a maximized window is restored first and
            // maximized again when full screen ends.
            wasMaximized = WindowState == FormWindowState.Maximized;
            WindowState = FormWindowState.Normal; // full screen starts from the normal window
            // The bounds are kept after the state changed, so they are the normal ones.
            before = Bounds;
            full = true;
        }
        else
        {
            // Full is turned off before the bounds change, so the resize handlers treat it as a
            // normal window.
            full = false;
            Bounds = before;
            if (wasMaximized) { WindowState = FormWindowState.Maximized; }
        }
        ShowState();
        PlaceBar();
        ToEdge();
        ShowEdge();
    }

    /// <summary>
    /// Dragging the bar out of full screen brings back the normal window under the pointer,
    /// held at the same place it was grabbed.
    /// </summary>
    void PullFromFull(Point from, Point at)
    {
        if (!full) { return; }
        // The grab point as a share of the width: grabbed at 960 of 1920 is 0.5, so the narrower
        // window is put with its middle under the pointer.
        var across = (double)(from.X - Left) / Width;
        // The distance from the top is kept as it is, since the bar is the same height in both.
        var along = from.Y - Top;
        full = false;
        // A window pulled out goes back to normal, not to maximized.
        wasMaximized = false;
        Bounds = new Rectangle(at.X - (int)Math.Round(across * before.Width), at.Y - along, before.Width, before.Height);
        ShowState();
        PlaceBar();
        TellEdge(settings.Docked ? settings.Edge : AlignEdge());
        ShowEdge();
    }

    /// <summary>Counts hover ticks, so some checks run about once a second.</summary>
    int ticks;

    /// <summary>The sizes Windows asks for when maximizing.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MinMaxInfo
    {
        /// <summary>
        /// The field order and sizes must match the Windows structure exactly, since it is read and
        /// written straight from memory.
        /// </summary>
        public Point Reserved;
        public Size MaxSize;
        public Point MaxPosition;
        public Size MinTrackSize;
        public Size MaxTrackSize;
    }
}
