using System.Runtime.InteropServices;

namespace InitiativeTrack;

/// Whether another program, such as a game or a video, fills a screen.
static class FullScreen
{
    [StructLayout(LayoutKind.Sequential)] struct Box { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out Box box);

    /// The foreground window counts when it is not this one, not the desktop and not the shell,
    /// and spans the screen's whole bounds, taskbar included.
    public static bool Covers(Screen screen, IntPtr self)
    {
        var front = GetForegroundWindow();
        if (front == IntPtr.Zero || front == self || front == GetDesktopWindow() || front == GetShellWindow()) { return false; }
        if (!GetWindowRect(front, out var box)) { return false; }
        var b = screen.Bounds;
        return box.Left <= b.Left && box.Top <= b.Top && box.Right >= b.Right && box.Bottom >= b.Bottom;
    }
}
