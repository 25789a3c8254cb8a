/*
 * Represents one numbered playlist card for data binding. Settable properties raise change
 * notifications through ObservableObject.Set. The counts and card texts are computed from Tracks,
 * and edits to Tracks do not raise them here. Refresh raises them after the collection changes.
 */
using System.Collections.ObjectModel;
using MusicFrameAssistant.Infrastructure;

namespace MusicFrameAssistant.Models;

public sealed class PlaylistSlot : ObservableObject
{
    private string _name = "空歌单";
    private string? _sourceFolder;
    private bool _isDirty;
    private bool _isSelected;

    public required int SlotNumber { get; init; }
    /// <summary>
    /// Zero-padded to two digits, so slot 3 gives "03" and slot 12 gives "12".
    /// </summary>
    public string FolderName => SlotNumber.ToString("00");

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public string? SourceFolder
    {
        get => _sourceFolder;
        set => Set(ref _sourceFolder, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set => Set(ref _isDirty, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public string EmptyHint { get; init; } = "拖入文件夹或点击添加";

    public ObservableCollection<TrackItem> Tracks { get; } = [];

    public bool IsEmpty => Tracks.Count == 0;
    public int TrackCount => Tracks.Count;

    /// <summary>
    /// An empty slot shows EmptyHint; five tracks show "5 首".
    /// </summary>
    public string TrackCountText => IsEmpty ? EmptyHint : $"{TrackCount} 首";

    /// <summary>
    /// With exactly one track the card shows that track's title. With none or several it shows the
    /// playlist Name.
    /// </summary>
    public string CardTitle => IsEmpty ? Name : (TrackCount == 1 ? Tracks[0].Title : Name);

    /// <summary>
    /// With several tracks the first track's artist is shown behind a prefix. With one track it is
    /// shown bare.
    /// </summary>
    public string CardArtist => IsEmpty ? "" : (TrackCount == 1 ? Tracks[0].Artist : $"首曲：{Tracks[0].Artist}");

    public string CardFileName => IsEmpty ? "" : Tracks[0].OriginalFileName;

    public void Refresh()
    {
        Raise(nameof(IsEmpty));
        Raise(nameof(TrackCount));
        Raise(nameof(TrackCountText));
        Raise(nameof(CardTitle));
        Raise(nameof(CardArtist));
        Raise(nameof(CardFileName));
    }
}
