/*
 * Drives the window's menu and shortcuts through Page: a "menu" line shows the context menu, and
 * Window.Shortcut presses a key combination. Each check reads the window, the saved settings file
 * or the lines sent to the page. Each test builds its own Page, which deletes the settings first,
 * so every test starts from defaults.
 */
namespace InitiativeTrack;

public sealed class MenuTests
{
    [Fact]
    public void TheMenuShowsTheVersionAndExitCloses()
    {
        using var page = new Page();
        page.Play("menu");
        Assert.True(page.Menu.Visible);
        // The version entry is the menu's last item, and the pattern needs at least two
        // dot-separated numbers, so "Version 1.2" passes and "Version 1" does not.
        Assert.Matches(@"^Version \d+(\.\d+)+", page.Menu.Items[page.Menu.Items.Count - 1].Text);
        page.Item("E&xit").PerformClick();
        // Pump runs the queued messages so that whatever Exit started has finished before disposal
        // is checked.
        Page.Pump();
        Assert.True(page.Window.IsDisposed);
    }

    [Fact]
    public void StayOnTopTurnsOffAndBackOnAndIsKept()
    {
        using var page = new Page();
        page.Window.Shortcut(Keys.Control | Keys.Shift | Keys.T);
        // With fresh settings the window starts on top, so the first press turns it off, and the
        // settings file holds each new state at once.
        Assert.False(page.Window.TopMost);
        Assert.False(Page.Saved.GetProperty("OnTop").GetBoolean());
        page.Window.Shortcut(Keys.Control | Keys.Shift | Keys.T);
        Assert.True(page.Window.TopMost);
        Assert.True(Page.Saved.GetProperty("OnTop").GetBoolean());
    }

    [Fact]
    public void SeeThroughClearsTheTrackerWhileThePointerIsAway()
    {
        // The pointer is away from the window, at 100,100, from the start.
        Cursor.Position = Point.Empty;
        using var page = new Page("https://elvaria.com/track");
        page.Window.Shortcut(Keys.Control | Keys.Shift | Keys.S);
        Assert.True(Page.Saved.GetProperty("SeeThrough").GetBoolean());
        Assert.Equal("script document.documentElement.classList.toggle('clear', true)", page.Core.Sent.Last(l => l.StartsWith("script ")));
        // The pointer back over the window brings the bar, and its Back, back.
        Cursor.Position = new Point(page.Window.Left + 50, page.Window.Top + 50);
        // Up to 40 pumps, each sleeping at least 50 ms, give the bar about two seconds to notice
        // the pointer.
        for (var i = 0; i < 40 && !page.Bar.Visible; i++) { Page.Pump(); }
        page.Button("Back").PerformClick();
        Page.Pump();
        Assert.Equal("https://elvaria.com/program?window=clear", page.Core.Source);
    }

    [Fact]
    public void FlipIsOfferedOverABackgroundAndTickedAsThePageSays()
    {
        using var page = new Page("https://elvaria.com/track");
        var flip = page.Item("Horizontal F&lip");
        page.Play("menu");
        // Flip stays unavailable until the page reports an image backdrop; pressing Ctrl+H only
        // asks the page, and the tick follows the page's settings row.
        Assert.False(flip.Enabled);
        page.Play("""{"backdrop":"image"}""");
        Assert.True(flip.Enabled);
        page.Window.Shortcut(Keys.Control | Keys.H);
        Assert.Equal("toggle", page.Told("flip").Single().GetProperty("flip").GetString());
        Assert.False(flip.Checked);
        page.Play("""{"settings":[{"name":"background","label":"Background","value":"castle","options":[],"flip":"on"}]}""");
        Assert.True(flip.Checked);
    }

    [Fact]
    public void TheShortcutsListOpensFromTheMenuAndEscapeClosesIt()
    {
        using var page = new Page();
        page.Item("S&hortcuts").PerformClick();
        Page.Pump();
        Page.Press(Page.Open<ShortcutsWindow>(), Keys.Escape);
        Assert.Empty(Application.OpenForms.OfType<ShortcutsWindow>());
    }
}
