/*
 * Checks the settings window built from the page's settings rows. It opens only after the page has
 * sent rows and shows each row's current value in a dropdown. A user's choice goes back to the
 * page as an "option" message, and the colour option opens a code box that accepts only a full
 * code.
 */
using System.Reflection;

namespace InitiativeTrack;

public sealed class SettingsTests
{
    /// <summary>
    /// Two rows, theme and text; the $$ raw strings keep single braces literal and fill only the {{
    /// }} holes, and the text row's "color" option is the one that asks for a code.
    /// </summary>
    static string Rows(string theme, string text) =>
        $$"""{"settings":[{"name":"theme","label":"Theme","value":"{{theme}}","options":[{"value":"dark","label":"Dark"},{"value":"light","label":"Light"}]},""" +
        $$"""{"name":"text","label":"Text","value":"{{text}}","options":[{"value":"#ffffff","label":"White"},{"value":"#000000","label":"Black"},{"value":"color","label":"Pick"}]}]}""";

    /// The settings window as the page's settings and Ctrl+Comma open it, one dropdown a row.
    static List<ComboBox> OpenSettings(Page page)
    {
        page.Play(Rows("dark", "#ffffff"));
        page.Window.Shortcut(Keys.Control | Keys.Oemcomma);
        Page.Pump();
        return Page.Open<SettingsWindow>().Controls.OfType<ComboBox>().ToList();
    }

    /// A user's pick: the selection changes, then the combo says it was committed.
    static void Pick(ComboBox box, int index)
    {
        box.SelectedIndex = index;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the protected
        // raiser is called by reflection, as a user's pick would raise it.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [EventArgs.Empty]);
        Page.Pump();
    }

    /// <summary>
    /// Single also asserts that exactly one option was posted.
    /// </summary>
    static string Option(Page page) => page.Told("option").Single().GetProperty("option").GetRawText();

    [Fact]
    public void TheSettingsShowThePageRowsAndPostAChoice()
    {
        using var page = new Page("https://elvaria.com/track");
        page.Window.Shortcut(Keys.Control | Keys.Oemcomma);
        Page.Pump();
        Assert.Empty(Application.OpenForms.OfType<SettingsWindow>());

        var boxes = OpenSettings(page);
        Assert.Equal(["Dark", "White"], boxes.Select(b => b.Text));
        Pick(boxes[0], 1);
        // Index 1 of the theme row is light, posted by row name and value.
        Assert.Equal("""{"name":"theme","value":"light"}""", Option(page));

        // The page's new values while open are shown, and not told back to it.
        page.Play(Rows("light", "#000000"));
        Assert.Equal(["Light", "Black"], boxes.Select(b => b.Text));
        Assert.Single(page.Told("option"));
    }

    [Fact]
    public void TheColorOptionTakesOnlyAValidCode()
    {
        using var page = new Page("https://elvaria.com/track");
        Pick(OpenSettings(page)[1], 2);
        var color = Page.Open<ColorWindow>();
        var code = color.Controls.OfType<TextBox>().Single();
        Assert.Equal("#ffffff", code.Text);

        // This is too short to be a colour code, so nothing is posted and the window stays open.
        code.Text = "#12";
        Page.Press(code, Keys.Enter);
        Assert.Empty(page.Told("option"));
        Assert.True(color.Visible);

        code.Text = "#12AB34";
        Page.Press(code, Keys.Enter);
        // The code is posted lower-cased, and the window closes.
        Assert.Equal("""{"name":"text","value":"#12ab34"}""", Option(page));
        Assert.Empty(Application.OpenForms.OfType<ColorWindow>());
    }
}
