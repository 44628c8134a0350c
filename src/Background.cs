using System.Text.Json;

namespace InitiativeTrack;

/// One background the page offers: a video, an image or a file of the user's, with its small picture.
sealed record Background(string Id, string Name, string Kind, string Picture)
{
    /// A missing field throws KeyNotFoundException and a field that is not text, null included,
    /// InvalidOperationException, which is how TrackWindow.Rows knows to leave the row out.
    public static Background Read(JsonElement row) => new(
        row.GetProperty("id").GetString() ?? throw new InvalidOperationException(),
        row.GetProperty("name").GetString() ?? throw new InvalidOperationException(),
        row.GetProperty("kind").GetString() ?? throw new InvalidOperationException(),
        row.GetProperty("picture").GetString() ?? throw new InvalidOperationException());
}
