using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

public sealed class PlaylistImportService
{
    private readonly Mp3MetadataReader _metadata = new();

    /// <summary>
    /// One track per converted file, in the given order: the MP3 is what gets copied, while the
    /// original file's name is what the user sees.
    /// </summary>
    public IReadOnlyList<TrackItem> CreateTracks(IReadOnlyList<ConvertedAudioFile> converted) =>
        converted.Select((file, index) =>
        {
            var info = new FileInfo(file.Mp3Path);
            var tags = _metadata.Read(info.FullName);
            return new TrackItem
            {
                SourcePath = info.FullName,
                OriginalFileName = Path.GetFileName(file.OriginalPath),
                EmbeddedTitle = tags.Title,
                EmbeddedArtist = tags.Artist,
                CoverData = tags.CoverData,
                SizeBytes = info.Length,
                LastWriteUtc = info.LastWriteTimeUtc,
                Order = index + 1
            };
        }).ToList();
}
