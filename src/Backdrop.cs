namespace InitiativeTrack;

/// The background as the page shows it, in the order TrackWindow.Backdrop reads the page's fields.
sealed record Backdrop(string Value, string Fit, int Size, string Position, bool Flip, int Speed, bool Video, string Color, bool Saved);
