namespace InitiativeTrack;

public sealed class DockingTests
{
    [Fact]
    public void ShortcutsDockAlongTheEdgesKeepingTheThickness()
    {
        using var page = new Page();
        var work = Screen.FromControl(page.Window).WorkingArea;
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
}
