/*
 * Tests for the backgrounds dialog that feed a Page the same messages the page would send: a
 * settings list, Ctrl+B, a list of background rows, then small pictures tagged with an ask number.
 * The rows carry tiny solid-colour PNG data URIs built on the fly. The tests check which rows
 * become picture tiles, that a stale ask opens no dialog, and which option goes back when a tile
 * is clicked.
 */
using System.Drawing.Imaging;

namespace InitiativeTrack;

public sealed class BackgroundsTests
{
    /// <summary>
    /// A single setting named background whose value is castle, so the rows below can be matched to
    /// it.
    /// </summary>
    const string Settings = """{"settings":[{"name":"background","label":"Background","value":"castle","options":[],"shows":"image","fit":"cover","size":"100","position":"center","flip":"off","speed":"100","color":"#202020","saved":"no"}]}""";
    /// <summary>
    /// Three distinct 4 by 3 PNGs, so each row carries a different valid picture.
    /// </summary>
    static readonly string Red = Png(Color.Red), Green = Png(Color.Green), Blue = Png(Color.Blue);

    static string Png(Color color)
    {
        using var picture = new Bitmap(4, 3);
        using (var g = Graphics.FromImage(picture)) { g.Clear(color); }
        using var stream = new MemoryStream();
        picture.Save(stream, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// The id argument is either Id output, which ends in a comma, or empty, so Row("", "Broken",
    /// …) yields {"name":"Broken",…} with no id key at all.
    /// </summary>
    static string Row(string id, string name, string kind, string picture) =>
        $$"""{{{id}}"name":"{{name}}","kind":"{{kind}}","picture":"{{picture}}"}""";

    static string Id(string id) => $"\"id\":\"{id}\",";

    /// The page as it asks for the dialog: its settings, Ctrl+B, then the list the page sends.
    static Page Asked(params string[] rows)
    {
        var page = new Page();
        page.Play(Settings);
        page.Window.Shortcut(Keys.Control | Keys.B);
        page.Play("{\"backgrounds\":[" + string.Join(",", rows) + "]}");
        return page;
    }

    /// <summary>
    /// For example, Drawn(1, a, b) gives {"smallPictures":["a","b"],"ask":1}.
    /// </summary>
    static string Drawn(int ask, params string[] pictures) => "{\"smallPictures\":[\"" + string.Join("\",\"", pictures) + "\"],\"ask\":" + ask + "}";

    /// <summary>
    /// Every descendant control, each one listed before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// The pictures the open dialog shows now.
    static List<Button> Tiles() => All(Page.Open<BackgroundsWindow>()).OfType<Button>().Where(b => b.Visible && b.Size == new Size(132, 100)).ToList();

    [Fact]
    public void ThePictureClickedBecomesTheBackground()
    {
        using var page = Asked(Row(Id("castle"), "Castle", "image", Red), Row(Id("forest"), "Forest", "image", Green), Row(Id("sea"), "Sea", "video", Blue));
        Assert.Equal("backgrounds", page.Told("backgrounds").Single().GetProperty("backgrounds").GetString());
        Assert.Contains(page.Core.Sent, l => l.StartsWith("script (async (list, ask)"));
        page.Play(Drawn(1, Red, Green, Blue));
        var tiles = Tiles();
        // The Sea row has kind video, so only the two image rows are expected as tiles.
        Assert.Equal(["Castle", "Forest"], tiles.Select(t => t.Text));
        Assert.All(tiles, t => Assert.NotNull(t.Image));
        tiles[1].PerformClick();
        Page.Pump();
        var option = page.Told("option").Single().GetProperty("option");
        Assert.Equal("background", option.GetProperty("name").GetString());
        Assert.Equal("forest", option.GetProperty("value").GetString());
    }

    [Fact]
    public void ARowWithoutIdIsLeftOutAndAnOldAnswerOpensNothing()
    {
        // Moss is written by hand because Row always quotes the picture and cannot give a JSON
        // null.
        using var page = Asked(Row(Id("castle"), "Castle", "image", Red), Row("", "Broken", "image", Blue), Row(Id("forest"), "Forest", "image", Green),
            """{"id":"moss","name":"Moss","kind":"image","picture":null}""");
        // Ask 0 is expected to be treated as an earlier, outdated answer.
        page.Play(Drawn(0, Red, Green));
        Assert.Empty(Application.OpenForms.OfType<BackgroundsWindow>());
        page.Play(Drawn(1, Red, Green));
        Assert.Equal(["Castle", "Forest"], Tiles().Select(t => t.Text));
    }
}
