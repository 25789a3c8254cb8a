/*
 * Checks how DeviceDiscoveryService.OpenManually treats a folder opened by hand. Without a config
 * file it builds one from the chosen grid count and edition and writes nothing, and a
 * FRAME_CONFIG.json in the folder takes precedence over the choice. Invalid configs are refused
 * with their reason, and a missing folder is refused too. The startup-audio folder is expected to
 * follow from edition and grid count.
 */
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.Tests;

public sealed class DeviceTests
{
    private readonly DeviceDiscoveryService _discovery = new();

    [Fact]
    public void OpeningANewFolderByHandUsesTheChosenEditionAndWritesNothing()
    {
        using var disk = new TestFolder();

        var device = _discovery.OpenManually(disk.Root, 9, "listening");

        Assert.Equal(9, device.Config.GridCount);
        Assert.Equal("20/001.mp3", $"{device.Config.StartupAudio!.Folder}/{device.Config.StartupAudio.File}");
        Assert.Equal(disk.PathOf(DeviceDiscoveryService.ConfigFileName), device.ConfigPath);
        Assert.True(device.TotalBytes > 0);
        // Opening only reads: the config path is reported, but no file is created there.
        Assert.Empty(Directory.EnumerateFileSystemEntries(disk.Root));
    }

    [Fact]
    public void TheFolderOwnConfigWinsOverTheChosenEdition()
    {
        using var disk = new TestFolder();
        File.WriteAllText(disk.PathOf("FRAME_CONFIG.json"), """{ "edition": "classic", "gridCount": 16, "hardwareId": "F-1" }""");

        var device = _discovery.OpenManually(disk.Root, 9, "listening");

        Assert.Equal(16, device.Config.GridCount);
        // The folder's classic edition is what makes this a single-song configuration, although
        // listening was chosen.
        Assert.True(device.Config.IsSingleSongEdition);
        Assert.Equal("F-1", device.Config.HardwareId);
        // A 16-grid classic config puts the startup audio in "02", unlike the "20" that 9-grid
        // listening gives in the test above.
        Assert.Equal("02", device.Config.StartupAudio!.Folder);
    }

    /// <summary>
    /// Each case breaks one rule: a missing grid count, grid 1 without listening, a listening
    /// startup file outside 20/001.mp3, and truncated JSON, which also surfaces as
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("""{ "edition": "listening" }""", "gridCount 必须是 1、9、12 或 16。")]
    [InlineData("""{ "edition": "classic", "gridCount": 1 }""", "1宫格仅支持一张图畅听版。")]
    [InlineData("""{ "edition": "listening", "gridCount": 9, "startupAudio": { "folder": "02", "file": "001.mp3" } }""", "9/12/16宫格畅听版开机音乐必须位于 20/001.mp3。")]
    [InlineData("""{ "edition": """, "不是有效的 JSON")]
    public void AnInvalidConfigIsRefusedWithItsReason(string json, string reason)
    {
        using var disk = new TestFolder();
        File.WriteAllText(disk.PathOf("FRAME_CONFIG.json"), json);

        var error = Assert.Throws<InvalidDataException>(() => _discovery.OpenManually(disk.Root, 9, "listening"));

        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public void AMissingFolderIsRefused()
    {
        using var disk = new TestFolder();

        Assert.Throws<DirectoryNotFoundException>(() => _discovery.OpenManually(disk.PathOf("gone"), 9, "listening"));
    }

    [Theory]
    [InlineData("classic", 16, "02")]
    [InlineData("listening", 1, "02")]
    public void TheStartupAudioFolderFollowsEditionAndGrid(string edition, int gridCount, string folder)
    {
        // StartupAudio is left unset here; the test expects Validate to fill it in from edition
        // and grid count.
        var config = new FrameConfig { Edition = edition, GridCount = gridCount };

        config.Validate();

        Assert.Equal(folder, config.StartupAudio!.Folder);
    }
}
