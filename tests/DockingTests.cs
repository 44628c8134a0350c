/*
 * Tests for docking and full screen. Ctrl plus an arrow snaps the window to that edge of the
 * working area while keeping its current height as the thickness, and the page is told the edge
 * and direction. F11 fills the whole screen and Escape restores the window, with the page told
 * band 0 and then band 5.
 */
namespace InitiativeTrack;

public sealed class DockingTests
{
    [Fact]
    public void ShortcutsDockAlongTheEdgesKeepingTheThickness()
    {
        using var page = new Page();
        var work = Screen.FromControl(page.Window).WorkingArea;
        // Read before any docking, since docking to the left turns this height into the width.
        var thickness = page.Window.Height;

        page.Window.Shortcut(Keys.Control | Keys.Left);
        Assert.Equal(new Rectangle(work.Left, work.Top, thickness, work.Height), page.Window.Bounds);
        var told = page.Told("edge").Last();
        Assert.Equal("left", told.GetProperty("edge").GetString());
        Assert.Equal("vertical", told.GetProperty("direction").GetString());

        page.Window.Shortcut(Keys.Control | Keys.Up);
        Assert.Equal(new Rectangle(work.Left, work.Top, work.Width, thickness), page.Window.Bounds);
        Assert.Equal("horizontal", page.Told("edge").Last().GetProperty("direction").GetString());
    }

    [Fact]
    public void FullScreenTakesTheWholeScreenAndEscapeBringsTheWindowBack()
    {
        using var page = new Page();
        var before = page.Window.Bounds;
        page.Window.Shortcut(Keys.F11);
        Page.Pump();
        Assert.Equal(Screen.FromControl(page.Window).Bounds, page.Window.Bounds);
        Assert.Equal(0, page.Told("band").Last().GetProperty("band").GetInt32());
        page.Window.Shortcut(Keys.Escape);
        Page.Pump();
        Assert.Equal(before, page.Window.Bounds);
        Assert.Equal(5, page.Told("band").Last().GetProperty("band").GetInt32());

        // A turn of the page in full screen is the docked window's shape once it ends.
        var thickness = page.Window.Height;
        page.Window.Shortcut(Keys.Control | Keys.Up);
        page.Window.Shortcut(Keys.F11);
        page.Play("{\"direction\":\"vertical\"}");
        page.Window.Shortcut(Keys.Escape);
        Page.Pump();
        Assert.Equal(new Size(thickness, Screen.FromControl(page.Window).WorkingArea.Height), page.Window.Size);
    }
}
