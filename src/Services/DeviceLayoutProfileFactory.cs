using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

public static class DeviceLayoutProfileFactory
{
    public static DeviceLayoutProfile Create(FrameConfig config) => new();
}

/// <summary>
/// The frame plays the songs of a playlist folder in the order of their names: 001.mp3, 002.mp3, …
/// </summary>
public sealed class DeviceLayoutProfile
{
    public IReadOnlyList<string> AllocateTrackFileNames(string folderName, int count) =>
        Enumerable.Range(1, count).Select(index => $"{index:000}.mp3").ToList();
}
