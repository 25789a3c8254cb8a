/*
 * Runs SyncService against a temporary folder opened as a frame. Playlists become numbered folders
 * with numbered files, plus a playlist list and a manifest that read back with the original names.
 * A repeat sync with nothing changed copies nothing, and a removed track is deleted from the
 * device. Single-song editions place each slot's song in folder 01. Preflight refuses a missing
 * startup file, too many songs and too little space, and replacing the startup audio overwrites it
 * in place.
 */
using System.Text.Json;
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.Tests;

public sealed class SyncTests
{
    private readonly SyncService _sync = new();

    /// <summary>
    /// Keeps every progress report so a test can check which stages ran.
    /// </summary>
    private sealed class Recorder : IProgress<SyncProgress>
    {
        public List<SyncProgress> Reports { get; } = [];
        public void Report(SyncProgress value) => Reports.Add(value);
    }

    private static PlaylistSlot Slot(int number, string name, params string[] mp3Paths)
    {
        // Slots start out marked as changed, as they would be after an edit.
        var slot = new PlaylistSlot { SlotNumber = number, Name = name, IsDirty = true };
        foreach (var track in TestFolder.Tracks(mp3Paths)) slot.Tracks.Add(track);
        return slot;
    }

    [Fact]
    public async Task PlaylistsAreWrittenAsNumberedFoldersReadBackAndKeptUpToDate()
    {
        using var disk = new TestFolder();
        using var music = new TestFolder();
        var device = new DeviceDiscoveryService().OpenManually(disk.Root, 9, "listening");
        var startup = disk.WriteMp3("20/001.mp3", 3);
        var first = Slot(1, "晨跑", music.WriteMp3("a.mp3"), music.WriteMp3("b.mp3", 30));
        var second = Slot(2, "睡前", music.WriteMp3("c.mp3"));
        // Slot 3 is empty and not passed as changed, yet the playlist list still has to include it
        // as folder 03.
        var all = new[] { first, second, new PlaylistSlot { SlotNumber = 3 } };

        // A null progress argument means no reports are collected.
        await _sync.SyncAsync(device, all, [first, second], null, CancellationToken.None);

        // Slot 1 becomes folder 01 with 001 and 002 in track order, and slot 2 becomes folder 02.
        foreach (var file in new[] { "01/001.mp3", "01/002.mp3", "02/001.mp3", SyncService.ManifestFileName })
            Assert.True(File.Exists(disk.PathOf(file)), file);
        // The copy on the device has the same size as the source file.
        Assert.Equal(new FileInfo(music.PathOf("b.mp3")).Length, new FileInfo(disk.PathOf("01/002.mp3")).Length);
        // Read back as MainViewModel.LoadExistingPlaylists reads it.
        var export = JsonSerializer.Deserialize<PlaylistExportDocument>(File.ReadAllText(disk.PathOf(SyncService.PlaylistListFileName)),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var listed = export.Playlists.Single(p => p.Folder == "01");
        Assert.Equal("晨跑", listed.Name);
        Assert.Equal(["001.mp3", "002.mp3"], listed.Tracks.Select(t => t.File));
        Assert.Equal(["a.mp3", "b.mp3"], listed.Tracks.Select(t => t.OriginalName));
        Assert.Equal(["a", "未知创作者"], new[] { listed.Tracks[0].Title, listed.Tracks[0].Artist });
        Assert.Equal(["01", "02", "03"], export.Playlists.Select(p => p.Folder));
        var manifest = JsonSerializer.Deserialize<SyncManifest>(File.ReadAllText(disk.PathOf(SyncService.ManifestFileName)))!;
        // The second entry holds the order, original name, size and last-write ticks of the
        // source, plus its file name on the device; these are what an unchanged resync below can
        // compare against.
        Assert.Equal(new TrackManifest(2, "b.mp3", first.Tracks[1].SizeBytes, first.Tracks[1].LastWriteUtc.Ticks, "002.mp3"), manifest.Playlists["01"].Tracks[1]);

        var again = new Recorder();
        await _sync.SyncAsync(device, all, [first, second], again, CancellationToken.None);
        // Same slots and same source files: no Copying stage is reported at all.
        Assert.DoesNotContain(again.Reports, p => p.Stage == SyncStage.Copying);

        first.Tracks.RemoveAt(1);
        first.IsDirty = true;
        // With the second track removed and only slot 1 resynced, its 002.mp3 must disappear from
        // the device.
        await _sync.SyncAsync(device, all, [first], null, CancellationToken.None);
        Assert.True(File.Exists(disk.PathOf("01/001.mp3")));
        Assert.False(File.Exists(disk.PathOf("01/002.mp3")));
        // Playlist syncs leave the startup file under 20 untouched, at the size it was written
        // with above.
        Assert.Equal(3 * 417, new FileInfo(startup).Length);
    }

    [Fact]
    public async Task SingleSongSlotsAreNumberedFilesInFolder01()
    {
        using var disk = new TestFolder();
        using var music = new TestFolder();
        // 16-grid classic is a single-song edition, and its startup audio lives in folder 02.
        var device = new DeviceDiscoveryService().OpenManually(disk.Root, 16, "classic");
        disk.WriteMp3("02/001.mp3", 3);
        var slot = Slot(5, "一首", music.WriteMp3("song.mp3"));

        await _sync.SyncAsync(device, [slot], [slot], null, CancellationToken.None);
        // Slot 5's only song lands as 01/005.mp3, so the slot number picks the file name and the
        // folder stays 01.
        Assert.True(File.Exists(disk.PathOf("01/005.mp3")));

        slot.Tracks.Clear();
        slot.IsDirty = true;
        await _sync.SyncAsync(device, [slot], [slot], null, CancellationToken.None);
        // Emptying the slot deletes its file but leaves the startup audio in place.
        Assert.False(File.Exists(disk.PathOf("01/005.mp3")));
        Assert.True(File.Exists(disk.PathOf("02/001.mp3")));
    }

    [Fact]
    public void PreflightRefusesWhatTheFrameCannotTake()
    {
        using var disk = new TestFolder();
        using var music = new TestFolder();
        var device = new DeviceDiscoveryService().OpenManually(disk.Root, 16, "classic");
        var twoSongs = Slot(1, "两首", music.WriteMp3("a.mp3"), music.WriteMp3("b.mp3"));
        var oneSong = Slot(2, "一首", music.WriteMp3("c.mp3"));

        // Without a startup file on the device, preflight reports it as an error.
        Assert.Contains(_sync.Preflight(device, [oneSong]).Errors, e => e.Contains("设备开机音乐不存在"));
        disk.WriteMp3("02/001.mp3");
        Assert.True(_sync.Preflight(device, [oneSong]).CanSync);
        // In a single-song edition, a slot holding two tracks is refused.
        Assert.Contains(_sync.Preflight(device, [twoSongs]).Errors, e => e.Contains("只能放 1 首歌曲"));
        // A copy of the device reporting only 2 MiB free is expected to fail the space check.
        Assert.Contains(_sync.Preflight(device with { AvailableBytes = 2L * 1024 * 1024 }, [oneSong]).Errors, e => e.Contains("设备剩余空间不足"));
    }

    [Fact]
    public async Task TheStartupAudioIsReplacedAtItsConfiguredPlace()
    {
        using var disk = new TestFolder();
        using var music = new TestFolder();
        var device = new DeviceDiscoveryService().OpenManually(disk.Root, 9, "listening");
        var chosen = music.WriteMp3("startup.mp3", 7);

        await _sync.ReplaceStartupAudioAsync(device, chosen, null, CancellationToken.None);

        // The chosen MP3 replaces 20/001.mp3 byte for byte.
        Assert.Equal(File.ReadAllBytes(chosen), File.ReadAllBytes(disk.PathOf("20/001.mp3")));
        // A WAV is refused here rather than converted.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _sync.ReplaceStartupAudioAsync(device, music.WriteWav("startup.wav"), null, CancellationToken.None));
    }
}
