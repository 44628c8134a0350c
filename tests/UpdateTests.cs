namespace InitiativeTrack;

public sealed class UpdateTests
{
    /// Run from the build folder, the program was not installed by its installer.
    [Fact]
    public void ANotInstalledCopySendsThePageToTheDownload()
    {
        using var page = new Page();
        page.Play("""{"update":"check"}""");
        Assert.Equal("download", page.Told("update").Last().GetProperty("update").GetString());

        page.Play("""{"update":"restart"}""");
        Assert.Equal("failed", page.Told("update").Last().GetProperty("update").GetString());
        Assert.True(page.Window.Visible);
    }
}
