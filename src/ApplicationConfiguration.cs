namespace InitiativeTrack;

/// net48 has no generator that writes this class, so it does by hand what the .NET one writes.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
