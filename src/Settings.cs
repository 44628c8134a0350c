using System.Text.Json;

namespace InitiativeTrack;

/// Window and view settings, stored as JSON in the user's roaming application data folder.
internal sealed class Settings
{
    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GardeLin", "MonstrousInitiative");
    static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public string? Url { get; set; }
    public int X { get; set; } = 100;
    public int Y { get; set; } = 100;
    public int Width { get; set; } = 900;
    public int Height { get; set; } = 380;
    public bool SeeThrough { get; set; }
    public bool Docked { get; set; }
    public double Zoom { get; set; } = 1;
    public bool OnTop { get; set; } = true;
    /// Which screen edge the window is docked to ("Left"/"Right"/"Top"/"Bottom"), or
    /// blank when it isn't docked at all.
    public string Edge { get; set; } = "";
    public bool Vertical { get; set; }

    /// <summary>
    /// Properties missing from the file keep their initial values.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception) { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Any failure to create the folder or write the file is swallowed, and the settings
            // are simply not stored.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { }
    }
}
