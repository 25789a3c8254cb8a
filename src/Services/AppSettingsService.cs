/*
 * Stores AppSettings as indented JSON in a single file and checks them against the combinations
 * the frame offers. Load turns a missing file and the file and format errors it catches into fresh
 * defaults instead of throwing. Save validates first, so invalid settings are never written.
 * Validate is public and static so other code can check settings without a service.
 */
using System.Text.Json;
using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

public sealed class AppSettingsService
{
    /// <summary>
    /// Only Save uses these options; Load reads with the defaults, which match property names
    /// case-sensitively, and that works because Save writes the same names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;

    /// <summary>
    /// Without a path, the settings live in the user's application-data folder.
    /// </summary>
    public AppSettingsService(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MusicFrameAssistant", "settings.json");
    }

    /// <summary>
    /// Missing, unreadable or invalid settings load as the defaults.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return new AppSettings();
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath));
            if (settings is null) return new AppSettings();
            // A file that parses but breaks a rule throws InvalidDataException here, and the
            // filter below turns that into defaults.
            Validate(settings);
            return settings;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Validate(settings);
        // CreateDirectory does nothing when the folder already exists, so a first save into a new
        // folder works the same as later ones.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static void Validate(AppSettings settings)
    {
        if (settings.DefaultEdition is not ("classic" or "loop" or "listening"))
            throw new InvalidDataException("默认版本必须是经典版、循环版或畅听版。");
        if (settings.DefaultGridCount is not (1 or 9 or 12 or 16))
            throw new InvalidDataException("默认宫格数必须是 1、9、12 或 16。");
        // Each value can pass alone and the pair still fail: classic with 1 grid is refused, and
        // only listening may use 1.
        if (settings.DefaultGridCount == 1 && settings.DefaultEdition != "listening")
            throw new InvalidDataException("1宫格仅支持一张图畅听版。");
        if (!string.IsNullOrWhiteSpace(settings.TutorialUrl) &&
            (!Uri.TryCreate(settings.TutorialUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")))
            throw new InvalidDataException("教程链接必须是有效的 http 或 https 地址。");
    }
}
