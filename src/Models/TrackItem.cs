using MusicFrameAssistant.Infrastructure;

namespace MusicFrameAssistant.Models;

public sealed class TrackItem : ObservableObject
{
    public const string UnknownArtist = "未知创作者";

    private int _order;
    private bool _isPlaying;

    /// <summary>
    /// The MP3 that is previewed and copied to the frame; for a converted song this is the new MP3,
    /// not the original file.
    /// </summary>
    public required string SourcePath { get; init; }
    public required string OriginalFileName { get; init; }
    public string? EmbeddedTitle { get; init; }
    public string? EmbeddedArtist { get; init; }
    public byte[]? CoverData { get; init; }
    public long SizeBytes { get; init; }
    public DateTime LastWriteUtc { get; init; }

    public int Order
    {
        get => _order;
        set => Set(ref _order, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set => Set(ref _isPlaying, value);
    }

    public string Title => string.IsNullOrWhiteSpace(EmbeddedTitle) ? Path.GetFileNameWithoutExtension(OriginalFileName) : EmbeddedTitle;

    public string Artist => string.IsNullOrWhiteSpace(EmbeddedArtist) ? UnknownArtist : EmbeddedArtist;
}
