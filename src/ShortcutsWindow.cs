namespace InitiativeTrack;

/// <summary>The program's keyboard shortcuts, as TrackWindow.Shortcut and the menu offer them.</summary>
sealed class ShortcutsWindow : Form
{
    /// <summary>
    /// The list is shown in this order, one row per entry. Key and description labels are built
    /// from it in pairs, so an empty list would make the Max calls below throw.
    /// </summary>
    static readonly (string key, string does)[] Offered =
    [
        ("Ctrl+Comma", "Settings"),
        ("Ctrl+B", "Backgrounds"),
        ("Ctrl+1", "Video Backgrounds"),
        ("Ctrl+2", "Image Backgrounds"),
        ("Ctrl+3", "Color Background"),
        ("Ctrl+4", "My Backgrounds"),
        ("Ctrl+F", "Search Backgrounds"),
        ("F11", "Full Screen"),
        ("Esc", "Leave Full Screen"),
        ("Ctrl+Shift+T", "Stay on Top"),
        ("Ctrl+Shift+S", "See-Through"),
        ("Ctrl+H", "Horizontal Flip"),
        ("Ctrl+Up", "Dock to Top"),
        ("Ctrl+Down", "Dock to Bottom"),
        ("Ctrl+Left", "Dock to Left"),
        ("Ctrl+Right", "Dock to Right"),
        ("Shift+F10", "Menu"),
    ];

    public ShortcutsWindow(Form owner, Rectangle near)
    {
        SettingsWindow.Dress(this, owner);
        // The 8 px spacing is scaled from 96 DPI with integer division, e.g. 144 DPI gives 12.
        var pad = 8 * Look.Dpi(this) / 96;
        var bold = new Font(Font, FontStyle.Bold);
        // Every key label shares this one font, so it is disposed with the window rather than with
        // any label.
        Disposed += (_, _) => bold.Dispose();
        var keys = Offered.Select(k => new Label { Text = k.key, AutoSize = true, Font = bold }).ToList();
        var does = Offered.Select(k => new Label { Text = k.does, AutoSize = true }).ToList();
        // The widest key sets where the second column starts, so all descriptions line up.
        var keyWidth = keys.Max(l => l.PreferredWidth);
        var y = pad;
        for (var i = 0; i < keys.Count; i++)
        {
            keys[i].Location = new Point(pad, y);
            does[i].Location = new Point(2 * pad + keyWidth, y);
            y += keys[i].PreferredHeight + pad / 2;
        }
        Controls.AddRange([.. keys, .. does]);
        // The width has three pads: left margin, the gap between columns, right margin. The height
        // adds half a pad to the half already left after the last row.
        ClientSize = new Size(3 * pad + keyWidth + does.Max(l => l.PreferredWidth), y + pad / 2);
        // Placement comes last, so the window's final size is known when it is placed.
        SettingsWindow.Place(this, near);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Returning true stops Escape from being handled any further.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessDialogKey(keyData);
    }
}
