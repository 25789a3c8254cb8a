/*
 * Exercises the import chain that turns a folder of audio into tracks. ReadSupportedFiles chooses
 * and limits the files, AudioConversionService converts non-MP3 content through ffmpeg into an
 * output folder, and PlaylistImportService numbers the results as tracks. Converter failures must
 * come back as readable exceptions. Cancelling must stop a running converter and delete its
 * partial file.
 */
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.Tests;

public sealed class ImportTests
{
    [Fact]
    public async Task AFolderBecomesTracksInNameOrderWithNonMp3Converted()
    {
        using var source = new TestFolder();
        using var output = new TestFolder();
        var tagged = source.WriteMp3("b-tagged.mp3");
        using (var file = TagLib.File.Create(tagged))
        {
            file.Tag.Title = "测试标题";
            file.Tag.Performers = ["测试歌手"];
            file.Save();
        }
        source.WriteMp3("a-plain.mp3");
        source.WriteWav("c-tone.wav");
        // A WAV under an .MP3 name: it is still picked up, and its expected WasConverted of true
        // shows files are judged by content, not by extension.
        File.Copy(source.PathOf("c-tone.wav"), source.PathOf("d-wave-named.MP3"));
        // This file is not audio, so it must be left out; it is absent from the expected names.
        File.WriteAllText(source.PathOf("notes.txt"), "not a song");

        // As MainViewModel.ImportFolderAsync joins them.
        var files = AudioConversionService.ReadSupportedFiles(source.Root, 99);
        var converted = await new AudioConversionService(null, output.Root).ConvertFilesAsync(files);
        var tracks = new PlaylistImportService().CreateTracks(converted);

        Assert.Equal(["a-plain.mp3", "b-tagged.mp3", "c-tone.wav", "d-wave-named.MP3"], tracks.Select(t => t.OriginalFileName));
        Assert.Equal([1, 2, 3, 4], tracks.Select(t => t.Order));
        // Only the two files with WAV content go through conversion; the real MP3s pass as they
        // are.
        Assert.Equal([false, false, true, true], converted.Select(c => c.WasConverted));
        Assert.Equal(files[0], tracks[0].SourcePath);
        // Without tags, the title is the file name without its extension and the artist is the
        // placeholder "未知创作者".
        Assert.Equal(("a-plain", "未知创作者"), (tracks[0].Title, tracks[0].Artist));
        Assert.Equal(("测试标题", "测试歌手"), (tracks[1].Title, tracks[1].Artist));
        foreach (var track in tracks.Skip(2))
        {
            // Converted tracks point at new files in the output folder, each a real MPEG audio
            // stream with a duration, and SizeBytes is the converted file's size, not the
            // source's.
            Assert.StartsWith(output.Root, track.SourcePath);
            using var mp3 = TagLib.File.Create(track.SourcePath);
            Assert.Contains(mp3.Properties.Codecs, codec => codec is TagLib.Mpeg.AudioHeader);
            Assert.True(mp3.Properties.Duration > TimeSpan.Zero);
            Assert.Equal(new FileInfo(track.SourcePath).Length, track.SizeBytes);
        }
    }

    [Fact]
    public void AFolderWithoutSongsOrOverTheLimitIsRefused()
    {
        using var source = new TestFolder();
        File.WriteAllText(source.PathOf("notes.txt"), "not a song");

        // A folder with no supported file is refused, and so is one holding two songs against a
        // limit of one.
        Assert.Throws<InvalidDataException>(() => AudioConversionService.ReadSupportedFiles(source.Root, 99));
        source.WriteMp3("1.mp3");
        source.WriteMp3("2.mp3");
        var error = Assert.Throws<InvalidDataException>(() => AudioConversionService.ReadSupportedFiles(source.Root, 1));
        Assert.Contains("不能超过 1 首", error.Message);
    }

    [Fact]
    public async Task FfmpegFailuresBecomeMessages()
    {
        using var source = new TestFolder();
        using var output = new TestFolder();
        var broken = source.PathOf("broken.wav");
        File.WriteAllText(broken, "this is no audio at all");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new AudioConversionService(null, output.Root).ConvertFilesAsync([broken]));
        Assert.Contains("broken.wav", error.Message);
        // The converter's own error text is carried in the message beside the file name.
        Assert.Contains("Invalid data", error.Message);
        // A failed conversion leaves nothing in the output folder.
        Assert.Empty(Directory.EnumerateFiles(output.Root));

        // A converter path with nothing there gives InvalidOperationException rather than
        // InvalidDataException.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new AudioConversionService(source.PathOf("no-ffmpeg"), output.Root).ConvertFilesAsync([broken]));
        Assert.Contains("未找到 ffmpeg", missing.Message);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task CancellingEndsFfmpegAndRemovesThePartialFile()
    {
        using var source = new TestFolder();
        using var output = new TestFolder();
        // A program in ffmpeg's place that starts its output file and then hangs.
        var hanging = source.PathOf("hanging-ffmpeg");
        // The loop leaves $last at the final argument, the output path, so the script writes a few
        // bytes there and then sleeps instead of exiting.
        File.WriteAllText(hanging, "#!/bin/sh\nfor last; do :; done\necho partial > \"$last\"\nexec sleep 60\n");
        File.SetUnixFileMode(hanging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var cancel = new CancellationTokenSource();

        var conversion = new AudioConversionService(hanging, output.Root).ConvertFilesAsync([source.WriteWav("tone.wav")], null, cancel.Token);
        // Polls every 20 ms, for up to about 10 seconds, until the partial output appears, so the
        // cancel hits a conversion that is in progress.
        for (var wait = 0; wait < 500 && !Directory.EnumerateFiles(output.Root).Any(); wait++) await Task.Delay(20);
        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => conversion);
        // After cancellation the partial output file must be gone.
        Assert.Empty(Directory.EnumerateFiles(output.Root));
    }
}
