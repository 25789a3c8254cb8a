using System.Text.Json;
using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

public sealed class DeviceDiscoveryService
{
    public const string ConfigFileName = "FRAME_CONFIG.json";

    /// <summary>
    /// Ready removable drives whose root holds a FRAME_CONFIG.json that passes validation. A drive
    /// with an unreadable or invalid config is left out.
    /// </summary>
    public IReadOnlyList<DeviceInfo> FindConnectedDevices()
    {
        var devices = new List<DeviceInfo>();
        foreach (var root in ReadyRemovableRoots())
        {
            var configPath = Path.Combine(root, ConfigFileName);
            if (!File.Exists(configPath)) continue;
            try { devices.Add(CreateDevice(root, ReadConfig(configPath), configPath)); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        return devices;
    }

    public IReadOnlyList<string> FindUnrecognizedRemovableRoots() =>
        ReadyRemovableRoots().Where(root => !File.Exists(Path.Combine(root, ConfigFileName))).ToList();

    public FrameConfig ReadConfig(string path)
    {
        FrameConfig? config;
        try { config = JsonSerializer.Deserialize<FrameConfig>(File.ReadAllText(path)); }
        catch (JsonException ex) { throw new InvalidDataException($"{ConfigFileName} 不是有效的 JSON：{ex.Message}", ex); }
        if (config is null) throw new InvalidDataException($"{ConfigFileName} 内容为空。");
        config.Validate();
        return config;
    }

    /// <summary>
    /// The root's own FRAME_CONFIG.json wins over the chosen edition and grid. Without one, the
    /// chosen values are used and nothing is written to the disk.
    /// </summary>
    public DeviceInfo OpenManually(string root, int gridCount, string edition)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"找不到所选目录：{root}");
        var configPath = Path.Combine(root, ConfigFileName);
        FrameConfig config;
        if (File.Exists(configPath))
            config = ReadConfig(configPath);
        else
        {
            config = new FrameConfig { GridCount = gridCount, Edition = edition };
            config.Validate();
        }
        return CreateDevice(root, config, configPath);
    }

    private static IEnumerable<string> ReadyRemovableRoots() =>
        DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady).Select(drive => drive.RootDirectory.FullName);

    private static DeviceInfo CreateDevice(string root, FrameConfig config, string configPath)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        return new DeviceInfo(root, drive.VolumeLabel, drive.TotalSize, drive.AvailableFreeSpace, config, configPath);
    }
}
