using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.Tests;

/// <summary>
/// A temporary folder, and the audio files the tests write into it by hand.
/// </summary>
public sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("mfa-test-").FullName;

    public string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>
    /// Silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz), 417 bytes each.
    /// </summary>
    public string WriteMp3(string relative, int frames = 20)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[417 * frames];
        for (var i = 0; i < frames; i++) new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.CopyTo(data, i * 417);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// A PCM WAV: 8 kHz, mono, 16 bit, a quarter second of a square tone.
    /// </summary>
    public string WriteWav(string relative)
    {
        var path = PathOf(relative);
        const int samples = 2000;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(8000);
        writer.Write(16000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++) writer.Write((short)(i / 10 % 2 == 0 ? 8000 : -8000));
        return path;
    }

    /// <summary>
    /// Tracks made from MP3 files as the import does it.
    /// </summary>
    public static IReadOnlyList<TrackItem> Tracks(params string[] mp3Paths) =>
        new PlaylistImportService().CreateTracks(mp3Paths.Select(path => new ConvertedAudioFile(path, path, false)).ToList());

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
