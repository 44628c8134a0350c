/*
 * Checks the bar's buttons, found by their accessible names: Maximize switches the window's state
 * back and forth, and the buttons sit edge to edge, with Back shown only on the tracker.
 */
namespace InitiativeTrack;

public sealed class TitleBarTests
{
    [Fact]
    public void MaximizeMaximizesAndThenRestores()
    {
        using var page = new Page();
        page.Button("Maximize").PerformClick();
        Page.Pump();
        Assert.Equal(FormWindowState.Maximized, page.Window.WindowState);
        page.Button("Maximize").PerformClick();
        Page.Pump();
        Assert.Equal(FormWindowState.Normal, page.Window.WindowState);
    }

    [Fact]
    public void BackShowsOnlyOnTheTrackerAndTheButtonsCloseUp()
    {
        using var page = new Page();
        var back = page.Button("Back");
        var menu = page.Button("Menu");
        Assert.False(back.Visible);
        Assert.Equal(0, menu.Left);
        page.Play("navigate https://elvaria.com/track");
        Assert.True(back.Visible);
        // Menu starts at the bar's left edge, and Back starts where Menu ends.
        Assert.Equal((0, menu.Right), (menu.Left, back.Left));
        // The right end reads Settings, Minimize, Maximize, Close.
        var right = new[] { "Settings", "Minimize", "Maximize", "Close" }.Select(page.Button).ToList();
        // The right group ends at the bar's right edge, and each button begins where the one
        // before it ends, so there are no gaps.
        Assert.Equal(page.Bar.ClientSize.Width, right[3].Right);
        for (var i = 1; i < right.Count; i++) { Assert.Equal(right[i - 1].Right, right[i].Left); }
    }
}
