using System.Threading.Tasks;
using Velopack;

namespace InitiativeTrack;

/// New versions from the program's feed through Velopack: found and downloaded quietly, applied
/// after the window closes.
sealed class Updates
{
    const string Feed = "https://elvaria.com/program/releases";

    readonly UpdateManager manager = new(Feed);
    /// The check under way, so the page asking during a quiet check does not start a second one.
    Task<bool>? fetching;

    /// The installed version, or the program's own when it was not installed by its installer.
    public string Version => manager.CurrentVersion?.ToString() ?? Application.ProductVersion;

    public bool Installed => manager.IsInstalled;

    /// The update downloaded and waiting for a restart; a copy the program did not install has none.
    public VelopackAsset? Ready => Installed ? manager.UpdatePendingRestart : null;

    /// An update is downloaded and waits for a restart.
    public event Action? Found;
    public event Action? Downloading;
    public event Action? Failed;

    /// The quiet check once the window is up: only a found update is told.
    public void Start()
    {
        if (Installed) { fetching = Fetch(); }
    }

    /// The page asks for the update now, so the download and its end are both told.
    public async void Need()
    {
        Downloading?.Invoke();
        if (fetching is not { IsCompleted: false }) { fetching = Fetch(); }
        // The page asks only when it knows of a newer version, so a feed without one has failed too.
        if (!await fetching) { Failed?.Invoke(); }
    }

    /// Velopack applies the waiting update once this process has exited, then starts the new version.
    public bool Apply()
    {
        if (Ready is not { } ready) { return false; }
        try { manager.WaitExitThenApplyUpdates(ready, silent: false, restart: true); }
        catch { return false; }
        return true;
    }

    async Task<bool> Fetch()
    {
        try
        {
            if (await manager.CheckForUpdatesAsync() is not { } update) { return false; }
            await manager.DownloadUpdatesAsync(update);
            Found?.Invoke();
            return true;
        }
        catch { return false; }
    }
}
