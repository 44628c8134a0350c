#if MONO
namespace InitiativeTrack;

/// Mono 6's shell execute finds xdg-open and then returns before starting it, so no link ever
/// leaves the program. Inside this namespace this type stands in front of
/// System.Diagnostics.Process, and hands the address to xdg-open itself.
static class Process
{
    public static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo info) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false });
}
#endif
