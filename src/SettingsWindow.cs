using System.Text.Json;

namespace InitiativeTrack;

/// <summary>The page's settings as native dropdowns, in place of the page's own settings dialog.</summary>
sealed class SettingsWindow : Form
{
    /// <summary>The menu's face and size, so the dialogs read like it.</summary>
    static readonly Font Face = new("Segoe UI", 9f);
    readonly Rectangle near;
    readonly List<(Label label, ComboBox box)> rows = [];
    readonly Action<string, string> choose;

    public SettingsWindow(Form owner, Rectangle near, Action<string, string> choose)
    {
        this.near = near;
        this.choose = choose;
        Dress(this, owner);
    }

    /// <summary>Shows the rows as the page reports them.</summary>
    /// <remarks>
    /// Rows already shown are reused, so a new report while the window is open keeps the focus
    /// where it was; values set here raise no SelectionChangeCommitted, so the page is not told
    /// back what it just said.
    /// </remarks>
    public void Fill(JsonElement list)
    {
        var all = list.EnumerateArray().ToList();
        for (var i = rows.Count - 1; i >= all.Count; i--) { rows[i].label.Dispose(); rows[i].box.Dispose(); rows.RemoveAt(i); }
        while (rows.Count < all.Count) { rows.Add(Row()); }
        for (var i = 0; i < all.Count; i++)
        {
            var (label, box) = rows[i];
            var options = all[i].GetProperty("options").EnumerateArray().ToList();
            var values = options.Select(o => Field(o, "value")).ToArray();
            label.Text = Field(all[i], "label");
            box.Tag = (Field(all[i], "name"), values);
            box.Items.Clear();
            box.Items.AddRange(options.Select(o => (object)Field(o, "label")).ToArray());
            box.SelectedIndex = Array.IndexOf(values, Field(all[i], "value"));
        }
        var pad = 8 * Look.Dpi(this) / 96;
        var labelWidth = rows.Select(r => r.label.PreferredWidth).DefaultIfEmpty().Max();
        // As wide as the longest option, with room for the arrow.
        var boxWidth = rows.SelectMany(r => r.box.Items.Cast<string>()).Select(t => TextRenderer.MeasureText(t, Font).Width)
            .DefaultIfEmpty().Max() + SystemInformation.VerticalScrollBarWidth + 2 * pad;
        var y = pad;
        foreach (var (label, box) in rows)
        {
            label.SetBounds(pad, y + (box.Height - label.PreferredHeight) / 2, labelWidth, label.PreferredHeight);
            box.SetBounds(2 * pad + labelWidth, y, boxWidth, box.Height);
            y += box.Height + pad;
        }
        ClientSize = new Size(3 * pad + labelWidth + boxWidth, y);
        Place(this, near);
    }

    /// <summary>A label and its dropdown; only a choice the user commits is passed on.</summary>
    (Label, ComboBox) Row()
    {
        var label = new Label { AutoSize = false };
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Look.Ink };
        box.SelectionChangeCommitted += (_, _) =>
        {
            var (name, values) = ((string, string[]))box.Tag!;
            if (box.SelectedIndex >= 0) { choose(name, values[box.SelectedIndex]); }
        };
        Controls.AddRange([label, box]);
        return (label, box);
    }

    static string Field(JsonElement row, string name) => row.GetProperty(name).GetString() ?? "";

    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// What the program's small dialogs share: owned by the track window and out of the taskbar,
    /// in the program's colours with a Rule outline, and gone once the user turns elsewhere, as
    /// the page's own dialogs are.
    /// </summary>
    internal static void Dress(Form dialog, Form owner)
    {
        dialog.Owner = owner;
        dialog.FormBorderStyle = FormBorderStyle.None;
        dialog.ShowInTaskbar = false;
        dialog.StartPosition = FormStartPosition.Manual;
        dialog.BackColor = Look.Over;
        dialog.ForeColor = Look.Ink;
        dialog.Font = Face;
        dialog.Paint += (_, e) =>
        {
            using var pen = new Pen(Look.Rule);
            e.Graphics.DrawRectangle(pen, 0, 0, dialog.Width - 1, dialog.Height - 1);
        };
        dialog.Deactivate += (_, _) => dialog.Close();
        // Windows activates a shown window itself; Mono under a window manager does not, and a
        // window never activated would never lose activation and so never close.
        dialog.Shown += (_, _) => dialog.Activate();
    }

    /// <summary>Below the anchor when there is room, else above it, always inside the work area of its screen.</summary>
    internal static void Place(Form dialog, Rectangle near)
    {
        var work = Screen.FromRectangle(near).WorkingArea;
        var y = near.Bottom + dialog.Height <= work.Bottom ? near.Bottom : near.Top - dialog.Height;
        dialog.Location = new Point(Math.Max(work.Left, Math.Min(near.Left, work.Right - dialog.Width)),
            Math.Max(work.Top, Math.Min(y, work.Bottom - dialog.Height)));
    }
}
