namespace InitiativeTrack;

/// <summary>
/// The title bar's own window, laid over the top of the track window, so the page below can
/// reach the window's edges and the bar can show or hide without resizing the page.
/// </summary>
sealed class BarWindow : Form
{
    readonly TrackWindow owner;
    readonly TitleBar bar;

    public BarWindow(TrackWindow owner, TitleBar bar)
    {
        this.owner = owner;
        this.bar = bar;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Look.Over;
        // Owned, so it stays above the track window and minimizes and closes with it.
        Owner = owner;
        bar.Dock = DockStyle.Fill;
        Controls.Add(bar);
#if MONO
        // Windows keeps an owned window above its owner; on X11 only a window manager does, and
        // without one the owner, mapped after the bar, would cover it.
        owner.Shown += (_, _) => BringToFront();
#endif
    }

    /// <summary>Showing the bar, as the pointer nears it in full screen, must not take the keyboard from the page.</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>Along the top of the owner, with the owner's corners.</summary>
    public void Place(Rectangle ownerBounds, bool framed)
    {
        Bounds = new Rectangle(ownerBounds.Left, ownerBounds.Top, ownerBounds.Width, bar.GetPreferredSize(Size.Empty).Height);
        Look.Corners(Handle, framed);
    }

    /// <summary>After a click on the bar the keyboard is here, and the window's shortcuts still work.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        owner.Shortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);
}
