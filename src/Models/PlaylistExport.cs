namespace MusicFrameAssistant.Models;

/// <summary>
/// The playlist list that SyncService writes to PLAYLIST.TXT as JSON and that the main window reads
/// back to name the slots it finds on the device.
/// </summary>
public sealed class PlaylistExportDocument
{
    public DateTime GeneratedAt { get; set; }
    public string Product { get; set; } = "";
    public List<PlaylistExportItem> Playlists { get; set; } = [];
}

public sealed record PlaylistExportItem(string Folder, string Name, List<TrackExportItem> Tracks);

public sealed record TrackExportItem(int Order, string File, string OriginalName, string Title, string Artist);
