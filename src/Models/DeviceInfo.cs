/*
 * Holds one device's root path, volume label, space figures and loaded frame config with its file
 * path.
 */
namespace MusicFrameAssistant.Models;

public sealed record DeviceInfo(
    string RootPath,
    string VolumeLabel,
    long TotalBytes,
    long AvailableBytes,
    FrameConfig Config,
    string ConfigPath)
{
    /// <summary>
    /// A grid count of 9 yields the edition name, a middle dot, then "9宫格".
    /// </summary>
    public string DisplayName => $"{Config.EditionDisplayName} · {Config.GridCount}宫格";
}
