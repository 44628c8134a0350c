// Stand-in for the WebView2 Windows Forms control, which hosts a browser engine Linux cannot
// have. It paints the address it shows and takes the keyboard focus, so keys typed into it raise
// KeyDown and KeyUp as the real control's do; the page itself is played on the standard streams
// (see CoreWebView2.cs).
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public sealed class WebView2 : Control
{
    double zoom = 1;

    public WebView2()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
    }

    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public CoreWebView2? CoreWebView2 { get; private set; }

    public double ZoomFactor
    {
        get => zoom;
        set
        {
            if (value == zoom) { return; }
            zoom = value;
            ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs>? ZoomFactorChanged;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(factor => ZoomFactor = factor);
            CoreWebView2.SourceChanged += (_, _) => Invalidate();
        }
        return Task.CompletedTask;
    }

    /// Every key is the page's, as in the real control, so none moves the focus on its own.
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(DefaultBackgroundColor.A == 0 ? Color.White : DefaultBackgroundColor);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, Color.Black,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
