namespace InitiativeTrack;

/// <summary>Picks a colour for a setting, in place of the page's own colour dialog.</summary>
sealed class ColorWindow : Form
{
    /// <summary>A few common choices; any other colour is typed as its code.</summary>
    static readonly string[] Swatches = ["#000000", "#ffffff", "#808080", "#c42b1c", "#f7630c", "#ffb900", "#107c10", "#0078d4", "#8764b8"];
    /// <summary>The mark of a refused code, here and on the backgrounds dialog's colour page.</summary>
    internal static readonly Color Danger = Color.FromArgb(196, 43, 28);
    readonly TextBox code;
    readonly Action<string> chosen;

    public ColorWindow(Form owner, Rectangle near, string current, Action<string> chosen)
    {
        this.chosen = chosen;
        SettingsWindow.Dress(this, owner);
        var pad = 8 * Look.Dpi(this) / 96;
        var side = 24 * Look.Dpi(this) / 96;
        for (var i = 0; i < Swatches.Length; i++)
        {
            var color = Swatches[i];
            var swatch = new Button
            {
                Bounds = new Rectangle(pad + i * (side + pad / 2), pad, side, side),
                BackColor = ColorTranslator.FromHtml(color),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                AccessibleName = color,
            };
            swatch.FlatAppearance.BorderColor = Look.Rule;
            swatch.Click += (_, _) => Take(color);
            Controls.Add(swatch);
        }
        var width = Swatches.Length * (side + pad / 2) - pad / 2;
        code = new TextBox { Text = current, BackColor = Color.White, ForeColor = Look.Ink, AccessibleName = "Color code" };
        code.SetBounds(pad, 2 * pad + side, width, code.PreferredHeight);
        // The mark of a refused code goes once the user changes it.
        code.TextChanged += (_, _) => code.ForeColor = Look.Ink;
        Controls.Add(code);
        ActiveControl = code;
        ClientSize = new Size(width + 2 * pad, code.Bottom + pad);
        // Over the dialog it came from, which is the settings window it replaces.
        SettingsWindow.Place(this, new Rectangle(near.Location, Size.Empty));
    }

    /// <summary>A code as #rrggbb goes to the page and closes the window; anything else is marked and stays.</summary>
    void Take(string text)
    {
        if (Code(text) is not { } typed) { code.ForeColor = Danger; return; }
        chosen(typed);
        Close();
    }

    /// <summary>The text as a #rrggbb code in lower case, or null when it is none.</summary>
    internal static string? Code(string text)
    {
        var typed = "#" + text.Trim().TrimStart('#').ToLowerInvariant();
        return typed.Length == 7 && typed.Skip(1).All(Uri.IsHexDigit) ? typed : null;
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        if (keyData == Keys.Enter) { Take(code.Text); return true; }
        return base.ProcessDialogKey(keyData);
    }
}
