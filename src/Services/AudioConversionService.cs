/*
 * Produces one ConvertedAudioFile per input path, in input order, converting one file at a time. A
 * file passes through unchanged only when it has the .mp3 extension and its first bytes look like
 * MP3. Every other file is run through an ffmpeg child process that writes a new MP3 into the
 * output folder. The ffmpeg path and the output folder are fixed in the constructor.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MusicFrameAssistant.Services;

/// <summary>
/// Turns the chosen audio or video files into MP3s the frame can play. Real MP3s are used as they
/// are; everything else goes through ffmpeg, which extracts and encodes the audio track.
/// </summary>
public sealed class AudioConversionService
{
    /// <summary>
    /// Matching ignores case, so "SONG.MP3" counts. Video containers are listed because ffmpeg
    /// keeps only their audio.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".ape", ".m4a", ".aac", ".wma", ".ogg", ".opus", ".aif", ".aiff",
        ".mp4", ".mov", ".mkv", ".avi", ".webm", ".wmv", ".m4v", ".flv", ".mpg", ".mpeg", ".ts", ".3gp"
    };

    private readonly string _ffmpegPath;
    private readonly string _outputDirectory;

    /// <summary>
    /// Without a path, ffmpeg beside the program is used, else the one on PATH. Converted files go
    /// to a folder under the temp path unless another is named.
    /// </summary>
    public AudioConversionService(string? ffmpegPath = null, string? outputDirectory = null)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
        // The bundled file is checked only here, at construction. A bare "ffmpeg" is resolved from
        // PATH when the process starts.
        _ffmpegPath = ffmpegPath ?? (File.Exists(bundled) ? bundled : "ffmpeg");
        _outputDirectory = outputDirectory ?? Path.Combine(Path.GetTempPath(), "MusicFrameAssistant", "converted");
    }

    /// <summary>
    /// Only the extension is checked, not the contents. A path with no extension gives "", which is
    /// not in the set.
    /// </summary>
    public static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// The supported files directly in the folder, ordered by name.
    /// </summary>
    public static IReadOnlyList<string> ReadSupportedFiles(string folder, int limit)
    {
        // Only files directly in the folder are listed, sorted by name ignoring case, so "b.mp3"
        // comes before "C.wav".
        var files = Directory.EnumerateFiles(folder)
            .Where(IsSupported)
            .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (files.Count == 0)
            throw new InvalidDataException("文件夹中没有支持的音频或视频文件。");
        // A count equal to the limit is still accepted.
        if (files.Count > limit)
            throw new InvalidDataException($"歌曲数量不能超过 {limit} 首，该文件夹有 {files.Count} 首。");
        return files;
    }

    public async Task<IReadOnlyList<ConvertedAudioFile>> ConvertFilesAsync(IReadOnlyList<string> paths,
        IProgress<AudioConversionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var results = new List<ConvertedAudioFile>();
        for (var index = 0; index < paths.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = paths[index];
            var name = Path.GetFileName(path);
            // Both tests must pass, so a misnamed .mp3 that fails the header check is sent to
            // ffmpeg instead.
            if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase) && IsMp3(path))
            {
                // The index is the number of files already handled, starting at 0.
                progress?.Report(new AudioConversionProgress($"正在检查：{name}", name, index, paths.Count));
                // Both paths are the same and the flag is false, because no new file was made.
                results.Add(new ConvertedAudioFile(path, path, false));
                continue;
            }
            progress?.Report(new AudioConversionProgress($"正在转换为 MP3：{name}", name, index, paths.Count));
            results.Add(new ConvertedAudioFile(path, await ConvertAsync(path, cancellationToken), true));
        }
        // The final report has an empty name and index equal to the count, for example 3 of 3.
        progress?.Report(new AudioConversionProgress($"已准备 {paths.Count} 首歌曲", "", paths.Count, paths.Count));
        return results;
    }

    /// <summary>
    /// An ID3 tag or an MPEG audio frame header at the start of the file.
    /// </summary>
    private static bool IsMp3(string path)
    {
        var header = new byte[3];
        using var stream = File.OpenRead(path);
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length) return false;
        // Checks for "ID3" or for 0xFF followed by a byte whose top three bits are set. For 0xFF
        // 0xFB, 0xFB & 0xE0 = 0xE0, so it passes. Files shorter than three bytes fail.
        return (header[0] == 'I' && header[1] == 'D' && header[2] == '3') || (header[0] == 0xFF && (header[1] & 0xE0) == 0xE0);
    }

    private async Task<string> ConvertAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"歌曲文件不存在：{Path.GetFileName(path)}", path);
        Directory.CreateDirectory(_outputDirectory);
        // The GUID suffix keeps "a.wav" and "a.flac" from writing to the same output file.
        var output = Path.Combine(_outputDirectory, $"{Path.GetFileNameWithoutExtension(path)}-{Guid.NewGuid():N}.mp3");
        var start = new ProcessStartInfo(_ffmpegPath)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Audio only (-vn), so a video gives just its sound track.
        foreach (var argument in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-i", path, "-vn", "-codec:a", "libmp3lame", "-q:a", "2", "-y", output })
            start.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Win32Exception ex)
        {
            // Process.Start throws Win32Exception when the executable can't be started.
            throw new InvalidOperationException("未找到 ffmpeg，无法转换非 MP3 音频。请把 ffmpeg 放在程序目录或加入 PATH。", ex);
        }
        // Stderr is read from the start so a full pipe can't stall ffmpeg. It uses no token so the
        // read still finishes after a cancel.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Kill throws if the process has already exited. The wait afterwards lets the process
            // end before the output is deleted.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None);
            DeleteQuietly(output);
            throw;
        }
        var errorText = (await errors).Trim();
        // A zero exit code alone isn't enough; the output file must also exist and be non-empty.
        // The message uses stderr, or the exit code when stderr is empty.
        if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
        {
            DeleteQuietly(output);
            throw new InvalidDataException($"无法转换 {Path.GetFileName(path)}：{(errorText.Length == 0 ? $"ffmpeg 退出代码 {process.ExitCode}" : errorText)}");
        }
        return output;
    }

    private static void DeleteQuietly(string path)
    {
        // Only IOException is swallowed.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
