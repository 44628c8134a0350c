/*
 * Checks how the window starts and follows the page: the address it opens, the messages it posts
 * on load, how it reads the page's messages, and what a later run restores from the settings file.
 */
using Microsoft.Web.WebView2.WinForms;

namespace InitiativeTrack;

public sealed class StartTests
{
    [Fact]
    public void OpensHomeAndTellsThePageItsEdgeAndBand()
    {
        using var page = new Page();
        // With no address given, the window opens home with window=program added to the query.
        Assert.Contains("navigate https://elvaria.com/program?window=program", page.Core.Sent);
        Assert.Equal("horizontal", page.Told("edge").Last().GetProperty("direction").GetString());
        Assert.Equal(5, page.Told("band").Last().GetProperty("band").GetInt32());
    }

    /// A line the page garbles is dropped, and the next one still turns the window.
    [Fact]
    public void TheWindowTurnsWithThePageAfterAnUnreadableMessage()
    {
        using var page = new Page();
        page.Play("{not json");
        page.Play("""{"direction":"vertical","need":300}""");
        Assert.Equal("vertical", page.Told("edge").Last().GetProperty("direction").GetString());
        // A "direction" message turns the window and its "need" sets the width, and the window
        // posts the new edge back to the page.
        Assert.Equal(300, page.Window.Width);
    }

    [Fact]
    public void AForeignAddressStillOpensHome()
    {
        using var page = new Page("https://example.com/program");
        Assert.Equal("https://elvaria.com/program?window=program", page.Core.Source);
    }

    [Fact]
    public void TheTrackerShowsBack()
    {
        using var page = new Page("https://elvaria.com/track");
        Assert.Equal("https://elvaria.com/track?window=program", page.Core.Source);
        Assert.True(page.Button("Back").Visible);
    }

    /// Links to other sites go to the browser; the window keeps its page, and opens ours inside.
    [Fact]
    public void AForeignLinkLeavesThePageAndANewWindowOfOursOpensInside()
    {
        using var page = new Page();
        var home = page.Core.Source;
        page.Play("navigate https://example.com/");
        Assert.Equal(home, page.Core.Source);
        Assert.Equal(home, Page.Saved.GetProperty("Url").GetString());
        page.Play("open https://elvaria.com/track");
        // A new window asked for on the program's own site is loaded as given, without the window
        // query.
        Assert.Equal("https://elvaria.com/track", page.Core.Source);
    }

    [Fact]
    public void TheNextRunOpensWhereTheLastOneLeft()
    {
        Rectangle bounds;
        using (var first = new Page())
        {
            first.Play("navigate https://elvaria.com/track?id=7");
            first.Play("zoom 1.25");
            first.Window.Shortcut(Keys.Control | Keys.Left);
            bounds = first.Window.Bounds;
        }
        // With kept set, the settings file that the first window saved stays in place, as a next
        // run would find it.
        using var next = new Page(kept: true);
        // The saved address already has a query, so window=program joins it with & instead of ?.
        Assert.Equal("https://elvaria.com/track?id=7&window=program", next.Core.Source);
        Assert.Equal(bounds, next.Window.Bounds);
        Assert.Equal(1.25, next.Window.Controls.OfType<WebView2>().Single().ZoomFactor);
    }
}
