/*
 * Records the last completed sync: hardware id, completion time and, per playlist, each track's
 * order, size, write time and target file.
 */
namespace MusicFrameAssistant.Models;

public sealed class SyncManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string? HardwareId { get; set; }
    public DateTime LastCompletedUtc { get; set; }
    /// <summary>
    /// Keys that differ only in letter case address the same playlist.
    /// </summary>
    public Dictionary<string, PlaylistManifest> Playlists { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PlaylistManifest
{
    public string Name { get; set; } = "";
    public List<TrackManifest> Tracks { get; set; } = [];
}

public sealed record TrackManifest(int Order, string OriginalName, long SizeBytes, long LastWriteUtcTicks, string TargetFile);
