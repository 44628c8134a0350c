using System.Runtime.InteropServices;

namespace InitiativeTrack;

/// <summary>
/// The window's own title bar: buttons at both ends, and between them an empty part that moves
/// the window the way a caption does, so the borderless window needs no frame of Windows'.
/// </summary>
sealed class TitleBar : Control
{
    const int wmNcLButtonDown = 0xA1, htCaption = 2;
    /// <summary>The red Windows itself shows behind a hovered close button.</summary>
    static readonly Color Danger = Color.FromArgb(196, 43, 28);

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

    readonly Form owner;
    /// <summary>Shown always, since the bar's window is seldom the active one.</summary>
    readonly ToolTip tips = new() { ShowAlways = true };
    /// <summary>Where a full screen bar was pressed, on screen, until the drag starts or the button is lifted.</summary>
    Point? grabbed;

    public TitleBar(Form owner)
    {
        this.owner = owner;
        BackColor = Look.Over;
        ForeColor = Look.Ink;
        Fit();
    }

    /// <summary>Whether the owner is in full screen, which it alone knows.</summary>
    public required Func<bool> Full { get; init; }
    /// <summary>A drag out of full screen: the screen point grabbed, and the one the pointer is at now.</summary>
    public required Action<Point, Point> Pulled { get; init; }
    public required Action LeaveFull { get; init; }

    /// <summary>A flat caption button with an icon glyph; its name is what a screen reader and the tooltip say.</summary>
    public Button Add(string glyph, string name, bool left, Action click, bool danger = false)
    {
        var button = new Button
        {
            Text = glyph,
            AccessibleName = name,
            FlatStyle = FlatStyle.Flat,
            BackColor = Look.Over,
            ForeColor = Look.Ink,
            // The keyboard reaches these through the owner's shortcuts, so they take no tab stop.
            TabStop = false,
            Width = Px(46),
            // Docked buttons close up when one is hidden, so a hidden one leaves no gap.
            Dock = left ? DockStyle.Left : DockStyle.Right,
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = button.FlatAppearance.MouseDownBackColor = danger ? Danger : Look.Rule;
        button.Click += (_, _) => click();
        tips.SetToolTip(button, name);
        Controls.Add(button);
        // Docking places the last child first, outermost; a left button goes to the front of the
        // list so the ones added before it stay further left.
        if (left) { Controls.SetChildIndex(button, 0); }
        return button;
    }

    /// <summary>The bar's height, which the bar window takes.</summary>
    public override Size GetPreferredSize(Size proposed) => new(Width, Px(32));

    int Px(int px) => px * Look.Dpi(this) / 96;

    /// <summary>The glyphs and buttons keep their size on screens of any scale.</summary>
    void Fit()
    {
        // Where the icon font is missing (not Windows) another font stands in; the buttons keep
        // their size, name and tooltip, so they still work.
        Font = new Font("Segoe MDL2 Assets", Px(10), GraphicsUnit.Pixel);
        foreach (Control button in Controls) { button.Width = Px(46); }
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Fit();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) { return; }
        grabbed = null;
        if (e.Clicks == 2)
        {
            if (Full()) { LeaveFull(); }
            else { owner.WindowState = owner.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
            return;
        }
        // In full screen a click alone must not pull the window out, so the move waits for a drag.
        if (Full()) { grabbed = PointToScreen(e.Location); return; }
        StartMove();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (grabbed is not { } from || e.Button != MouseButtons.Left) { return; }
        var at = PointToScreen(e.Location);
        var drag = SystemInformation.DragSize;
        if (new Rectangle(from.X - drag.Width / 2, from.Y - drag.Height / 2, drag.Width, drag.Height).Contains(at)) { return; }
        grabbed = null;
        Pulled(from, at);
        StartMove();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        grabbed = null;
    }

    /// <summary>
    /// Hands the press to the owner as a caption press, so Windows runs its own move loop, with
    /// the owner's ResizeBegin and ResizeEnd that dock it.
    /// </summary>
    void StartMove()
    {
        ReleaseCapture();
        SendMessage(owner.Handle, wmNcLButtonDown, htCaption, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { tips.Dispose(); }
        base.Dispose(disposing);
    }
}
