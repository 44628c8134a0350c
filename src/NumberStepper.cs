/*
 * Shows a clamped integer as either a collapsed pill or an opened box with arrow strips above and
 * below. Mouse presses are tracked through per-press flags: a drag steps the value through Commit,
 * a long press on the box opens the step menu, and a plain click opens the control or starts
 * typing. Typing goes through a hidden TextBox whose every keystroke is parsed into the value. The
 * static open field keeps at most one stepper opened at a time, and the idle timer collapses it
 * after 4000 ms without use.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace InitiativeTrack;

/// A compact number control. Collapsed, it shows the value as a rounded pill; a click opens a
/// white box with up and down arrows. Dragging vertically steps the value, holding the box offers
/// a menu of larger steps, and clicking the box or pressing Enter or Space lets the user type a
/// number. After a few seconds without use the control collapses again.
internal sealed class NumberStepper : Control
{
    /// <summary>
    /// Menu items are built in this order, top to bottom; each adds its step to the current value,
    /// and Commit clamps the result.
    /// </summary>
    private static readonly int[] Increments = [10, 5, 2, 1, -1, -2, -5, -10];

    /// <summary>
    /// Shared by every stepper. Open collapses the previous holder, and Collapse and
    /// OnHandleDestroyed clear it.
    /// </summary>
    private static NumberStepper? open;

    private readonly int min;
    private readonly int max;
    private readonly ContextMenuStrip menu = new();
    private readonly TextBox field;
    /// <summary>
    /// Touch runs this only while this stepper is the open one and the menu is not shown; its tick
    /// collapses the control.
    /// </summary>
    private readonly System.Windows.Forms.Timer idle = new() { Interval = 4000 };

    private Font bold;
    private int value;

    private bool opened;
    private bool typing;
    /// <summary>
    /// Set once a keystroke parses to a number, so EndTyping raises Finished only when something
    /// was actually entered.
    /// </summary>
    private bool typedSent;
    /// <summary>
    /// True while the step menu is showing, which keeps the idle timer stopped; menu.Closed clears
    /// it.
    /// </summary>
    private bool menuHeld;

    /// <summary>
    /// Reset on each left press: pressed lasts until End, live marks a drag past the margin,
    /// stepped marks a drag that changed the value, held marks a menu opened by the hold timer, and
    /// onBox records whether the press began inside the box.
    /// </summary>
    private bool pressed, live, stepped, held, onBox;
    private int lastY;
    /// <summary>
    /// Accumulated vertical movement since the press or since the last step, in pixels; downward is
    /// positive.
    /// </summary>
    private int travel;
    /// <summary>
    /// Started only for a press on the box of an opened stepper. It stops when the drag goes live
    /// or the press ends; if it fires first, it opens the menu and sets held, so the release
    /// neither opens nor types.
    /// </summary>
    private readonly System.Windows.Forms.Timer hold = new() { Interval = 400 };

    public NumberStepper(string? label, int min, int max)
    {
        this.min = min;
        this.max = max;
        value = min;
        AccessibleName = label;
        AccessibleRole = AccessibleRole.SpinButton;
        TabStop = true;
        Cursor = Cursors.SizeNS;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        bold = new Font(Font, FontStyle.Bold);

        field = new TextBox
        {
            BorderStyle = BorderStyle.None,
            TextAlign = HorizontalAlignment.Center,
            BackColor = Color.White,
            ForeColor = Look.Ink,
            Font = bold,
            Visible = false,
            AccessibleName = label,
            Cursor = Cursors.IBeam,
        };
        field.TextChanged += (_, _) => Typed();
        // Moving focus back to the stepper makes the field raise Leave, which ends typing.
        field.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Focus(); } };
        field.Leave += (_, _) => EndTyping();
        Controls.Add(field);

        foreach (var step in Increments)
        {
            var item = new ToolStripMenuItem((step > 0 ? "+" : "−") + Math.Abs(step));
            // Example with max 10 and value 8: choosing +5 commits 13, which is clamped to 10.
            item.Click += (_, _) => { Commit(value + step); Finished?.Invoke(); };
            menu.Items.Add(item);
        }
        Look.Dress(menu);
        menu.Closed += (_, _) => { menuHeld = false; Touch(); };

        idle.Tick += (_, _) => Collapse();
        hold.Tick += (_, _) =>
        {
            hold.Stop();
            held = true;
            ShowMenu();
        };
        Fit();
    }

    public int Value
    {
        get => value;
        set
        {
            // Inside the setter, value is the assigned number rather than the field. Setting it
            // repaints and notifies accessibility but raises neither Changed nor Finished.
            var next = Math.Clamp(value, min, max);
            if (this.value == next) return;
            this.value = next;
            Shown();
        }
    }

    /// Raised on every change of the value by the user, including each parsed keystroke while typing.
    public event Action<int>? Changed;

    /// Raised when an edit is complete: a menu step was chosen, typing ended after a number was
    /// entered, or a press that stepped the value was released or interrupted.
    public event Action? Finished;

    /// <summary>
    /// Ending typing here can raise Finished if a number was typed.
    /// </summary>
    public void Collapse()
    {
        if (!opened) return;
        menu.Close();
        EndTyping();
        idle.Stop();
        opened = false;
        if (open == this) open = null;
        Fit();
        Invalidate();
    }

    /// WinForms sizes are logical pixels. These stepper dimensions need one conversion so the
    /// click area has the same physical size on scaled screens.
    private int Px(int px) => px * Look.Dpi(this) / 96;

    /// <summary>
    /// With min -5, 3 becomes "+3", -3 becomes a minus sign and 3, and 0 becomes "0". When min is
    /// not negative, no plus sign is shown.
    /// </summary>
    private string Format(int n) => (n < 0 ? "−" : min < 0 && n > 0 ? "+" : "") + Math.Abs(n);

    private int BoxWidth()
    {
        // Example: min -20 and max 20 give "20", length 2, plus 1 for the sign, which is 3 digits
        // and 46 logical pixels.
        var digits = Math.Max(Math.Abs(min), Math.Abs(max)).ToString(CultureInfo.InvariantCulture).Length
                     + (min < 0 ? 1 : 0);
        return Px(digits <= 2 ? 34 : digits == 3 ? 46 : 52);
    }

    /// The surface, which is where the mouse decreases, increases, or types.
    private Rectangle Box()
    {
        var width = BoxWidth();
        // The top offset leaves an equal strip above and below for the arrows. The height is the
        // font height plus Px(3) padding on each side plus 2 for the border.
        return new Rectangle((Width - width) / 2, Px(13) - Px(2), width, bold.Height + 2 * Px(3) + 2);
    }

    private void Fit()
    {
        if (opened)
        {
            var b = Box();
            // Size is set first because Box centres on Width, and Box is then recomputed against
            // the new width. The width is at least Px(30) so the arrows fit.
            Size = new Size(Math.Max(Px(30), b.Width), b.Height + 2 * (Px(13) - Px(2)));
            b = Box();
            field.Bounds = new Rectangle(b.Left + 1 + Px(4),
                b.Top + (b.Height - field.PreferredHeight) / 2,
                b.Width - 2 - 2 * Px(4), field.PreferredHeight);
        }
        else
        {
            var text = Format(value);
            var sz = TextRenderer.MeasureText(text, bold, Size.Empty, TextFormatFlags.NoPadding);
            // The collapsed size follows the formatted text, so it changes with the value; that is
            // why Shown refits only while collapsed.
            Size = new Size(sz.Width + 2 * Px(12) + 2, bold.Height + 2 * Px(8) + 2);
        }
    }

    private void Shown()
    {
        if (!opened) Fit();
        Invalidate();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    private void Touch()
    {
        idle.Stop();
        // The timer runs only for the open stepper with no menu showing; in every other case it
        // stays stopped.
        if (open == this && !menuHeld) idle.Start();
    }

    private void Commit(int n)
    {
        value = Math.Clamp(n, min, max);
        Shown();
        Changed?.Invoke(value);
        Touch();
    }

    private void Open()
    {
        if (opened) return;
        if (open != null && open != this) open.Collapse();
        open = this;
        opened = true;
        Fit();
        Invalidate();
        Touch();
    }

    private void BeginTyping()
    {
        if (typing) return;
        typing = true;
        typedSent = false;
        // The field starts empty and typedSent starts false, so Finished follows only if a number
        // is later parsed.
        field.Text = "";
        field.Visible = true;
        field.Focus();
        Touch();
        Invalidate();
    }

    private void EndTyping()
    {
        if (!typing) return;
        typing = false;
        // Focus is handed back before hiding, because a hidden focused field would leave focus
        // nowhere visible.
        if (field.Focused) Focus();
        field.Visible = false;
        if (typedSent) { typedSent = false; Finished?.Invoke(); }
        Touch();
        Invalidate();
    }

    private void Typed()
    {
        if (!typing) return;
        var text = field.Text;
        // Only whole numbers are accepted, so dots and commas are removed as they are typed.
        var digits = text.Replace(".", "").Replace(",", "");
        if (digits != text)
        {
            // Example: text "1.5" with the caret at 3 becomes "15" with the caret at 2. Assigning
            // field.Text re-enters Typed, which then parses the cleaned text, so this pass
            // returns.
            var caret = Math.Max(0, field.SelectionStart - (text.Length - digits.Length));
            field.Text = digits;
            field.SelectionStart = Math.Min(caret, digits.Length);
            return;
        }
        Touch();
        // The Unicode minus becomes '-' and '+' is dropped, and Float allows exponents. Text that
        // does not parse, such as a lone "-", leaves the value unchanged.
        if (!double.TryParse(digits.Replace('−', '-').Replace("+", ""), NumberStyles.Float,
                             CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) return;
        // Clamping before the cast keeps huge entries like "1e20" within int range. While typing
        // the field covers the text, so only listeners and accessibility are told, not the painting.
        value = (int)Math.Round(Math.Clamp(n, min, max));
        typedSent = true;
        Changed?.Invoke(value);
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    private void ShowMenu()
    {
        // Stopping the idle timer keeps the control opened until menu.Closed calls Touch again.
        menuHeld = true;
        idle.Stop();
        var box = Box();
        Look.Fit(menu, PointToScreen(new Point(box.Left, box.Bottom)));
        menu.Show(this, new Point(box.Left, box.Bottom));
    }

    /// <summary>
    /// lifted is true for a mouse-up and false for lost capture. A second call for the same press
    /// returns here, because pressed is already cleared.
    /// </summary>
    private void End(bool lifted)
    {
        if (!pressed) return;
        pressed = false;
        hold.Stop();
        if (stepped) Finished?.Invoke();
        if (live || !lifted || held) return;
        // A plain click opens a collapsed stepper; on an opened one, only a click on the box
        // starts typing, and a click in the arrow strips does nothing further.
        if (!opened) Open();
        else if (onBox) BeginTyping();
    }

    // Mouse

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Presses are ignored while typing, so the field keeps the edit.
        if (e.Button != MouseButtons.Left || typing) return;
        Focus();
        pressed = true;
        live = stepped = held = false;
        lastY = e.Y;
        travel = 0;
        onBox = opened && Box().Contains(e.Location);
        // A collapsed press starts no hold timer and no idle timer; it either drags or opens on
        // release.
        if (!opened) return;
        if (onBox) hold.Start();
        Touch();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!pressed) return;
        travel += e.Y - lastY;
        lastY = e.Y;

        // A small margin separates a click from a drag; past it, each pitch of vertical travel
        // steps the value, upward increasing it.
        var margin = Px(8);
        if (!live)
        {
            if (Math.Abs(travel) <= margin) return;
            live = true;
            hold.Stop();
            // Stepping counts from the edge of the margin: with a margin of 8, a travel of -10
            // leaves -2.
            travel -= travel > 0 ? margin : -margin;
        }
        // At 96 DPI the pitch is 26 when opened and 12 when collapsed. For example, opened travel
        // of -30 steps once to +1 and leaves -4.
        var pitch = Px(opened ? 26 : 12);
        var delta = 0;
        while (Math.Abs(travel) >= pitch)
        {
            var sign = travel < 0 ? 1 : -1;
            travel += pitch * sign;
            // Opened steps commit one at a time and are dropped while the menu is visible;
            // collapsed steps add up in delta and commit once.
            if (!opened) delta += sign;
            else if (!menu.Visible) { stepped = true; Commit(value + sign); }
        }
        if (delta == 0) return;
        stepped = true;
        Commit(value + delta);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) End(true);
    }

    // Losing mouse capture mid-drag ends the press without counting as a release,
    // but a change already made is still reported as finished.
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        End(false);
    }

    // Keyboard

    protected override bool IsInputKey(Keys keyData) =>
        keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // IsInputKey lets Enter and Space reach this handler; both open the control and start
        // typing.
        if (e.KeyCode is not (Keys.Enter or Keys.Space)) return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        Open();
        BeginTyping();
    }

    // Rest

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        var old = bold;
        bold = new Font(Font, FontStyle.Bold);
        field.Font = bold;
        // The old font is disposed only after the field has switched to the new one.
        old.Dispose();
        Fit();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Fit();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Fit();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        idle.Stop();
        hold.Stop();
        // The field is not refocused here, but a typed number is still reported as finished.
        if (typing)
        {
            typing = false;
            if (typedSent) { typedSent = false; Finished?.Invoke(); }
        }
        if (open == this) open = null;
        base.OnHandleDestroyed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (!opened)
        {
            using var outer = Look.Rounded(new(0, 0, Width - 1, Height - 1), Px(8));
            using var fill = new SolidBrush(Look.Over);
            g.FillPath(fill, outer);
            using var stroke = new Pen(Look.Rule);
            g.DrawPath(stroke, outer);
            TextRenderer.DrawText(g, Format(value), bold, ClientRectangle, Look.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
        {
            var b = Box();
            // A triangle is compact and makes incrementing and decrementing readable.
            float arr = Px(30) / 24f;
            float up = Px(13) / 2f - 0.5f * arr, down = Height - Px(13) / 2f + 0.5f * arr;
            float cx = Width / 2f, h = 5 * arr, o = 2.5f * arr;
            using var ink = new SolidBrush(Look.Ink);
            g.FillPolygon(ink, [new PointF(cx - h, up + o), new PointF(cx + h, up + o), new PointF(cx, up - o)]);
            g.FillPolygon(ink, [new PointF(cx - h, down - o), new PointF(cx + h, down - o), new PointF(cx, down + o)]);

            using var surface = Look.Rounded(new(b.Left, b.Top, b.Width - 1, b.Height - 1), Px(4));
            using var fill = new SolidBrush(Color.White);
            g.FillPath(fill, surface);
            using var stroke = new Pen(Look.Faint);
            g.DrawPath(stroke, surface);
            // While typing, the TextBox shows the text in place of this drawing.
            if (!typing)
                TextRenderer.DrawText(g, Format(value), bold, b, Look.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, ClientRectangle);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new Reading(this);

    private sealed class Reading(NumberStepper owner) : ControlAccessibleObject(owner)
    {
        /// <summary>
        /// Assistive tools read the formatted value; assigning a value through them is ignored.
        /// </summary>
        public override string? Value { get => owner.Format(owner.value); set { } }
    }

    protected override void Dispose(bool disposing)
    {
        // The field, as a child control, is disposed by base.Dispose.
        if (disposing) { idle.Dispose(); hold.Dispose(); menu.Dispose(); bold.Dispose(); }
        base.Dispose(disposing);
    }
}
