namespace InitiativeTrack;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack handles first-run/update shortcuts before the app is used.
        Velopack.VelopackApp.Build().Run();
        ApplicationConfiguration.Initialize();
        // The first command-line argument, if any, goes to the window; otherwise it gets null.
        Application.Run(new TrackWindow(args.Length > 0 ? args[0] : null));
    }
}
