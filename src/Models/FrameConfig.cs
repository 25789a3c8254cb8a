/*
 * Describes a frame's configuration under fixed JSON property names and checks it before use.
 * Editions may be spelled in English or Chinese. Computed properties, which are not serialized,
 * sort editions into a listening group and a single-song group. Validate uses these groups to
 * decide where the startup audio must live. If no startup audio was given, Validate fills in a
 * default location, then has ProtectedAudioLocation check the folder and file patterns.
 */
using System.Text.Json.Serialization;

namespace MusicFrameAssistant.Models;

public sealed class FrameConfig
{
    /// <summary>
    /// Validate rejects any value other than 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("model")]
    public string Model { get; set; } = "MusicFrame";

    [JsonPropertyName("edition")]
    public string Edition { get; set; } = "standard";

    /// <summary>
    /// Defaults to 0, which Validate rejects, so the JSON must supply a grid count.
    /// </summary>
    [JsonPropertyName("gridCount")]
    public int GridCount { get; set; }

    [JsonPropertyName("maxTracksPerPlaylist")]
    public int MaxTracksPerPlaylist { get; set; } = 99;

    [JsonPropertyName("audioFormat")]
    public string AudioFormat { get; set; } = "mp3";

    [JsonPropertyName("startupAudio")]
    public ProtectedAudioLocation? StartupAudio { get; set; }

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; set; }

    [JsonPropertyName("tutorialUrl")]
    public string? TutorialUrl { get; set; }

    /// <summary>
    /// True for "listening" in any letter case or for its Chinese name.
    /// </summary>
    [JsonIgnore]
    public bool IsListeningEdition =>
        Edition.Equals("listening", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("畅听版", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A grid count of 1 is only valid for this combination, because Validate rejects 1 for any
    /// other edition.
    /// </summary>
    [JsonIgnore]
    public bool IsOneImageListeningEdition => IsListeningEdition && GridCount == 1;

    /// <summary>
    /// "standard" and its Chinese name also count as single-song, so the default Edition falls in
    /// this group.
    /// </summary>
    [JsonIgnore]
    public bool IsSingleSongEdition =>
        Edition.Equals("classic", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("经典版", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("loop", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("循环版", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("standard", StringComparison.OrdinalIgnoreCase) ||
        Edition.Equals("普通版", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// English names map to Chinese labels and Chinese labels pass through unchanged. Anything
    /// else, including "standard" and its Chinese name, shows as the classic label.
    /// </summary>
    [JsonIgnore]
    public string EditionDisplayName => Edition.ToLowerInvariant() switch
    {
        "classic" => "经典版",
        "loop" => "循环版",
        "listening" => "畅听版",
        _ => Edition is "经典版" or "循环版" or "畅听版"
            ? Edition
            : "经典版"
    };

    /// <summary>
    /// Checks run in order and throw InvalidDataException at the first failure. A successful call
    /// also leaves StartupAudio non-null.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion != 1)
            throw new InvalidDataException($"不支持的配置版本：{SchemaVersion}。");
        if (string.IsNullOrWhiteSpace(Model))
            throw new InvalidDataException("model 不能为空。");
        // Eight spellings pass, four English and four Chinese, with letter case ignored.
        if (Edition is null || (!Edition.Equals("classic", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("loop", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("standard", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("listening", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("经典版", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("循环版", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("普通版", StringComparison.OrdinalIgnoreCase)
            && !Edition.Equals("畅听版", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("edition 必须是 classic、loop 或 listening（经典版、循环版或畅听版）。");
        if (GridCount is not (1 or 9 or 12 or 16))
            throw new InvalidDataException("gridCount 必须是 1、9、12 或 16。");
        // For example, gridCount 1 with edition "classic" fails here even though 1 passed the
        // check above.
        if (GridCount == 1 && !IsListeningEdition)
            throw new InvalidDataException("1宫格仅支持一张图畅听版。");
        if (!AudioFormat.Equals("mp3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("第一版仅支持 MP3 音频。");
        if (MaxTracksPerPlaylist is < 1 or > 999)
            throw new InvalidDataException("maxTracksPerPlaylist 必须在 1 到 999 之间。");
        // An empty or whitespace address is allowed. Otherwise it must be absolute with an http or
        // https scheme, so a relative path fails.
        if (!string.IsNullOrWhiteSpace(TutorialUrl) &&
            (!Uri.TryCreate(TutorialUrl, UriKind.Absolute, out Uri? tutorialUri) ||
             tutorialUri.Scheme is not ("http" or "https")))
            throw new InvalidDataException("tutorialUrl 必须是有效的 http 或 https 地址。");

        // Worked cases: classic with 16 grids gives "02", listening with 1 grid gives "02", and
        // listening with 9 grids gives "20".
        string expectedFolder = IsSingleSongEdition || IsOneImageListeningEdition ? "02" : "20";
        // Only a missing location is filled in. A supplied location is kept and must then match
        // the expected folder and file.
        StartupAudio ??= new ProtectedAudioLocation { Folder = expectedFolder, File = "001.mp3", Required = true };
        // Case is ignored, so "001.MP3" in the expected folder is accepted.
        if (!StartupAudio.Folder.Equals(expectedFolder, StringComparison.OrdinalIgnoreCase)
            || !StartupAudio.File.Equals("001.mp3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(IsSingleSongEdition
                ? "经典版/循环版开机音乐必须位于 02/001.mp3。"
                : IsOneImageListeningEdition
                    ? "一张图畅听版开机音乐必须位于 02/001.mp3。"
                    : "9/12/16宫格畅听版开机音乐必须位于 20/001.mp3。");
        // Runs the location's own format checks last, after the fixed-path check.
        StartupAudio.Validate();
    }
}

/// <summary>
/// Points to an audio file as a two-digit folder plus a file name, defaulting to 02/001.mp3.
/// </summary>
public sealed class ProtectedAudioLocation
{
    [JsonPropertyName("folder")]
    public string Folder { get; set; } = "02";

    [JsonPropertyName("file")]
    public string File { get; set; } = "001.mp3";

    [JsonPropertyName("required")]
    public bool Required { get; set; } = true;

    /// <summary>
    /// Folder must be exactly two digits and File three digits plus ".mp3" in any case. For
    /// example, "2" or "1.mp3" throws.
    /// </summary>
    public void Validate()
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(Folder, @"^\d{2}$"))
            throw new InvalidDataException("startupAudio.folder 必须采用 02 或 20 这样的两位目录名。");
        if (!System.Text.RegularExpressions.Regex.IsMatch(File, @"^\d{3}\.mp3$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            throw new InvalidDataException("startupAudio.file 必须采用 001.mp3 格式。");
    }
}
