namespace InitiativeTrack;

public sealed class StartTests
{
    [Fact]
    public void OpensHomeAndTellsThePageItsEdgeAndBand()
    {
        using var page = new Page();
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
}
