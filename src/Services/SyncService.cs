/*
 * Copies MP3 tracks onto a mounted music-frame device and keeps a JSON manifest in the device root
 * that records what each folder holds, so later runs rewrite only slots whose recorded name, track
 * count, sizes, timestamps or target names differ. SyncAsync first repeats Preflight, then takes
 * one of two paths: the single-song path writes one numbered file per grid slot into folder 01,
 * and the playlist path writes each slot's tracks under names chosen by the device layout profile.
 * Source files that already live on the device are staged to a temp directory before anything on
 * the device is overwritten. Every file is written to a side file and renamed into place, then the
 * manifest and a playlist export are written the same way. ReplaceStartupAudioAsync separately
 * writes the protected startup file, which the playlist path never deletes and re-checks after
 * each folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

public sealed class SyncService
{
    /// <summary>
    /// Shared by manifest reading and both JSON writes; case-insensitive matching lets manifests
    /// whose property names differ only in casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// ReadManifestAsync falls back to the two older names below when this file is absent, and
    /// TryDeleteLegacyMetadata removes those older files once this one has been written.
    /// </summary>
    public const string ManifestFileName = "MFSYNC.JSN";
    private const string PreviousManifestFileName = "MUSICFRAME_SYNC.json";
    private const string LegacyManifestFileName = ".musicframe-sync.json";
    public const string PlaylistListFileName = "PLAYLIST.TXT";
    public const string LegacyPlaylistListFileName = "歌单清单.json";
    /// <summary>
    /// Used only for Preflight's time estimate: 31,457,280 bytes (30 MiB) / 307,200 gives 102.4
    /// seconds.
    /// </summary>
    private const double ConservativeWriteSpeed = 307_200; // 300 KiB/s

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the caller can show them
    /// together; CanSync is true only when the list stays empty. Sizes come from track metadata,
    /// not from the files on disk.
    /// </summary>
    public SyncPreflightResult Preflight(DeviceInfo device, IEnumerable<PlaylistSlot> requested)
    {
        var errors = new List<string>();
        var slots = requested.ToList();
        // An empty request is reported, but the totals still come out as zero and the device
        // checks below still run.
        if (slots.Count == 0) errors.Add("没有需要同步的歌单。");
        var totalTracks = slots.Sum(x => x.Tracks.Count);
        var totalBytes = slots.Sum(x => x.Tracks.Sum(t => t.SizeBytes));
        foreach (var slot in slots)
        {
            // In the single-song edition each slot maps to one file, so more than one track is
            // rejected; zero tracks is allowed and later clears the slot.
            if (device.Config.IsSingleSongEdition && slot.Tracks.Count > 1)
                errors.Add($"宫格 {slot.FolderName} 只能放 1 首歌曲。");
            if (slot.Tracks.Count > device.Config.MaxTracksPerPlaylist)
                errors.Add($"{slot.FolderName} 歌曲数超过上限。");
            foreach (var track in slot.Tracks)
            {
                // The extension test looks only at the path string, and the existence test is
                // separate, so one track can add two errors.
                if (!track.SourcePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    errors.Add($"{track.OriginalFileName} 不是 MP3 文件。");
                if (!File.Exists(track.SourcePath)) errors.Add($"源文件不存在：{track.OriginalFileName}");
            }
        }
        if (!Directory.Exists(device.RootPath)) errors.Add("设备已断开。");
        // Null when the config has no startup audio; then both startup checks below are skipped.
        var protectedAudio = GetProtectedPath(device);
        if (device.Config.StartupAudio?.Required == true)
        {
            if (protectedAudio == null || !File.Exists(protectedAudio))
            {
                errors.Add("设备开机音乐不存在。请先点击“替换开机音乐”写入一首 MP3，再同步歌单。");
            }
        }
        // Single-song slots are written to 01/NNN.mp3 with the slot number padded to three digits
        // (slot 7 gives 01/007.mp3); if that is the startup file's location, syncing would
        // overwrite it.
        if (device.Config.IsSingleSongEdition && protectedAudio != null && slots.Any(slot => SamePath(protectedAudio, Path.Combine(device.RootPath, "01", $"{slot.SlotNumber:000}.mp3"))))
        {
            errors.Add("开机音保护位置与经典/循环版宫格歌曲编号冲突，请修正 FRAME_CONFIG.json。");
        }
        // 2 MiB is 2,097,152 bytes. The check compares against AvailableBytes as captured in
        // DeviceInfo and gives no credit for files that would be replaced.
        var reserve = 2L * 1024 * 1024;
        if (totalBytes + reserve > device.AvailableBytes) errors.Add($"设备剩余空间不足（已预留 2 MB 安全空间）。");
        return new SyncPreflightResult(errors.Count == 0, totalBytes, device.AvailableBytes, totalTracks,
            TimeSpan.FromSeconds(totalBytes / ConservativeWriteSpeed), errors);
    }

    /// <summary>
    /// Replaces the configured startup file with an MP3 from the computer, checking extension,
    /// existence, device identity and space before writing, and verifying by length afterwards.
    /// </summary>
    public async Task ReplaceStartupAudioAsync(DeviceInfo device, string sourcePath, IProgress<SyncProgress>? progress, CancellationToken cancellationToken)
    {
        if (!Path.GetExtension(sourcePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("开机音乐只支持 MP3 文件。");
        var source = new FileInfo(sourcePath);
        if (!source.Exists) throw new FileNotFoundException("所选开机音乐不存在。", sourcePath);
        EnsureConnected(device);
        var startup = device.Config.StartupAudio ?? throw new InvalidDataException("设备没有配置开机音乐位置。");
        var directory = Path.Combine(device.RootPath, startup.Folder);
        var target = Path.Combine(directory, startup.File);
        // Choosing the current startup file itself as the source is rejected before anything is
        // written.
        if (SamePath(source.FullName, target))
            throw new InvalidOperationException("所选文件已经是设备当前的开机音乐。");
        var replaced = File.Exists(target) ? new FileInfo(target).Length : 0;
        // Only the growth over the existing file plus 1 MiB is needed: replacing a 3,000,000-byte
        // file with a 5,000,000-byte one needs 2,000,000 + 1,048,576 bytes; a smaller replacement
        // needs just the 1 MiB.
        var requiredSpace = Math.Max(0, source.Length - replaced) + 1024 * 1024;
        if (requiredSpace > device.AvailableBytes)
            throw new IOException("设备剩余空间不足，无法替换开机音乐。");

        Directory.CreateDirectory(directory);
        // The existing startup file stays intact until the copy is complete; the finally below
        // removes this side file if any step fails.
        var temp = target + ".musicframe-writing";
        var timer = Stopwatch.StartNew();
        try
        {
            await CopyWithProgressAsync(source.FullName, temp, copied =>
            {
                // Bytes per second since the start; with no elapsed time the speed is 0 and the
                // remaining time is reported as null, avoiding a division by zero.
                var speed = timer.Elapsed.TotalSeconds <= 0 ? 0 : copied / timer.Elapsed.TotalSeconds;
                progress?.Report(new SyncProgress(SyncStage.Copying, "正在替换开机音乐：" + startup.Folder + "/" + startup.File,
                    source.Name, copied, source.Length, speed, speed <= 0 ? null : TimeSpan.FromSeconds((source.Length - copied) / speed)));
            }, cancellationToken);
            // The copy can take a while, so the device identity is checked again right before the
            // rename.
            EnsureConnected(device);
            File.Move(temp, target, overwrite: true);
            var final = new FileInfo(target);
            // Verification compares length only.
            if (!final.Exists || final.Length != source.Length) throw new IOException("开机音乐写入校验失败。");
            progress?.Report(new SyncProgress(SyncStage.Completed, "开机音乐替换完成，可以安全弹出设备",
                source.Name, source.Length, source.Length, timer.Elapsed.TotalSeconds <= 0 ? 0 : source.Length / timer.Elapsed.TotalSeconds, TimeSpan.Zero));
        }
        finally
        {
            // Cleanup errors are swallowed so the original exception, if any, is the one that
            // propagates.
            if (File.Exists(temp)) try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// allSlots feeds manifest seeding and the playlist export; only slots in requested are checked
    /// and possibly rewritten.
    /// </summary>
    public async Task SyncAsync(DeviceInfo device, IReadOnlyList<PlaylistSlot> allSlots, IReadOnlyList<PlaylistSlot> requested,
        IProgress<SyncProgress>? progress, CancellationToken cancellationToken)
    {
        var preflight = Preflight(device, requested);
        // All preflight errors are joined by newlines into one exception message.
        if (!preflight.CanSync) throw new InvalidOperationException(string.Join(Environment.NewLine, preflight.Errors));
        EnsureConnected(device);

        if (device.Config.IsSingleSongEdition)
        {
            await SyncSingleSongGridAsync(device, allSlots, requested, progress, cancellationToken);
            return;
        }

        var manifest = await ReadManifestAsync(device.RootPath, cancellationToken);
        // A slot missing from the manifest gets an entry built from its current tracks, so whether
        // it is rewritten then depends mainly on its IsDirty flag.
        SeedManifestFromCurrentState(manifest, allSlots, device.Config);

        var dirty = requested.Where(slot => !ManifestMatches(manifest, slot, device.Config)).ToList();
        var layout = DeviceLayoutProfileFactory.Create(device.Config);
        // Sources that sit on the device are copied away first, so overwriting or deleting device
        // files below cannot destroy a source that a later track still needs.
        var staging = await StagingSnapshot.CreateAsync(device.RootPath, dirty.SelectMany(x => x.Tracks), cancellationToken);

        try
        {
        // Totals cover only dirty slots, so progress reflects bytes actually copied in this run.
        long totalBytes = dirty.Sum(x => x.Tracks.Sum(t => t.SizeBytes));
        long completedBytes = 0;
        var timer = Stopwatch.StartNew();
        progress?.Report(new SyncProgress(SyncStage.Preparing, dirty.Count == 0 ? "设备内容已经是最新" : $"准备更新 {dirty.Count} 个歌单", null, 0, totalBytes, 0, null));

        foreach (var slot in dirty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureConnected(device);
            var folder = Path.Combine(device.RootPath, slot.FolderName);
            Directory.CreateDirectory(folder);
            var protectedPath = GetProtectedPath(device);
            // Holds the full target paths in the same form that Directory.EnumerateFiles returns,
            // compared case-insensitively, so DeleteObsoleteFiles can recognise them.
            var expectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var savedTracks = new List<TrackManifest>();
            // Tracks are sorted by Order and the i-th sorted track receives the i-th name
            // allocated by the layout profile.
            var orderedTracks = slot.Tracks.OrderBy(t => t.Order).ToList();
            var targetNames = layout.AllocateTrackFileNames(slot.FolderName, orderedTracks.Count);
            for (var trackIndex = 0; trackIndex < orderedTracks.Count; trackIndex++)
            {
                var track = orderedTracks[trackIndex];
                var target = Path.Combine(folder, targetNames[trackIndex]);
                expectedTargets.Add(target);
                var temp = target + ".musicframe-writing";
                try
                {
                await CopyWithProgressAsync(staging.Resolve(track.SourcePath), temp, bytes =>
                {
                    // Speed and remaining time are computed across the whole run: bytes of
                    // finished tracks plus bytes of the current one.
                    var speed = timer.Elapsed.TotalSeconds <= 0 ? 0 : (completedBytes + bytes) / timer.Elapsed.TotalSeconds;
                    progress?.Report(new SyncProgress(SyncStage.Copying, $"正在同步歌单 {slot.FolderName}", track.OriginalFileName,
                        completedBytes + bytes, totalBytes, speed, speed <= 0 ? null : TimeSpan.FromSeconds((totalBytes - completedBytes - bytes) / speed)));
                }, cancellationToken);
                // Device identity is rechecked before the rename, after the possibly long copy.
                EnsureConnected(device);
                File.Move(temp, target, overwrite: true);
                }
                // A failure or cancellation leaves no partial copy on the device.
                finally { if (File.Exists(temp)) try { File.Delete(temp); } catch { } }
                // The running total advances by the metadata size only after the file is in place.
                completedBytes += track.SizeBytes;
                // Records the file name actually written and the source's timestamp ticks, which
                // later runs compare to detect changes.
                savedTracks.Add(new TrackManifest(track.Order, track.OriginalFileName, track.SizeBytes, track.LastWriteUtc.Ticks, Path.GetFileName(target)));
            }

            // Only after every track of the slot is in place are other MP3s and leftover side
            // files removed, then sizes are checked.
            DeleteObsoleteFiles(folder, expectedTargets, protectedPath);
            VerifyFolder(folder, savedTracks, protectedPath, device.Config.StartupAudio?.Required == true);
            // The manifest changes only in memory here; it reaches the device after all slots, so
            // an exception part-way leaves the previous manifest on disk.
            manifest.Playlists[slot.FolderName] = new PlaylistManifest { Name = slot.Name, Tracks = savedTracks };
            manifest.HardwareId = device.Config.HardwareId;
            manifest.LastCompletedUtc = DateTime.UtcNow;
        }

        manifest.HardwareId = device.Config.HardwareId;
        manifest.LastCompletedUtc = DateTime.UtcNow;
        progress?.Report(new SyncProgress(SyncStage.Verifying, "正在写入歌单清单并复核", null, completedBytes, totalBytes, 0, TimeSpan.Zero));
        try
        {
            // The manifest is saved before the export; both use the temp-file-and-rename pattern.
            await WriteJsonAtomicallyAsync(Path.Combine(device.RootPath, ManifestFileName), manifest, cancellationToken);
            await WriteJsonAtomicallyAsync(Path.Combine(device.RootPath, PlaylistListFileName), BuildExport(device, allSlots, manifest), cancellationToken);
        }
        catch (IOException ex)
        {
            // Only IOException is wrapped with this explanation; cancellation and other exceptions
            // pass through unchanged.
            throw new IOException("歌曲文件已经写入，但设备根目录无法保存同步清单。请先使用 Windows 的‘检查磁盘’或 chkdsk 修复设备，再重新同步。", ex);
        }
        // Dirty flags are cleared only after both files have been saved.
        foreach (var slot in dirty) slot.IsDirty = false;
        // Older metadata files are removed only after the files under the new names were written.
        TryDeleteLegacyMetadata(device.RootPath);
        progress?.Report(new SyncProgress(SyncStage.Completed, "同步完成，可以安全弹出设备", null, totalBytes, totalBytes, timer.Elapsed.TotalSeconds <= 0 ? 0 : totalBytes / timer.Elapsed.TotalSeconds, TimeSpan.Zero));
        }
        finally { staging.Dispose(); }
    }

    /// <summary>
    /// Every grid slot is a single file in folder 01 named by slot number, so there is no per-slot
    /// folder cleanup here.
    /// </summary>
    private async Task SyncSingleSongGridAsync(DeviceInfo device, IReadOnlyList<PlaylistSlot> allSlots,
        IReadOnlyList<PlaylistSlot> requested, IProgress<SyncProgress>? progress, CancellationToken cancellationToken)
    {
        // 读取与比较清单
        var manifest = await ReadManifestAsync(device.RootPath, cancellationToken);
        SeedManifestFromCurrentState(manifest, allSlots, device.Config);

        // 只有歌单内容比对发现变化的宫格才需要刷新
        var dirty = requested.Where(slot => !SingleSongManifestMatches(manifest, slot)).ToList();
        var staging = await StagingSnapshot.CreateAsync(device.RootPath, dirty.SelectMany(x => x.Tracks), cancellationToken);
        try
        {

        // Each slot contributes the size of its first listed track; an empty slot contributes 0.
        long totalBytes = dirty.Sum(slot => slot.Tracks.FirstOrDefault()?.SizeBytes ?? 0);
        long completedBytes = 0;
        var timer = Stopwatch.StartNew();
        var folder = Path.Combine(device.RootPath, "01");
        Directory.CreateDirectory(folder);
        progress?.Report(new SyncProgress(SyncStage.Preparing, dirty.Count == 0 ? "设备内容已经是最新" : $"准备更新 {dirty.Count} 个宫格", null, 0, totalBytes, 0, null));

        foreach (var slot in dirty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureConnected(device);
            // Slot 12 becomes 012.mp3.
            var targetName = $"{slot.SlotNumber:000}.mp3";
            var target = Path.Combine(folder, targetName);
            // The track with the lowest Order is the one written; null means the slot is being
            // cleared.
            var track = slot.Tracks.OrderBy(x => x.Order).FirstOrDefault();
            var savedTracks = new List<TrackManifest>();

            // Clearing deletes the existing file and later records an empty track list for the
            // slot.
            if (track == null)
            {
                // 清除宫格

                if (File.Exists(target)) File.Delete(target);
                progress?.Report(new SyncProgress(SyncStage.Copying, "已清空宫格 " + slot.FolderName, null, completedBytes, totalBytes, 0, null));
            }
            else
            {
                var temp = target + ".musicframe-writing";
                try
                {
                await CopyWithProgressAsync(staging.Resolve(track.SourcePath), temp, bytes =>
                {
                    var speed = timer.Elapsed.TotalSeconds <= 0 ? 0 : (completedBytes + bytes) / timer.Elapsed.TotalSeconds;
                    progress?.Report(new SyncProgress(SyncStage.Copying, $"正在同步宫格 {slot.FolderName}", track.OriginalFileName,
                        completedBytes + bytes, totalBytes, speed, speed <= 0 ? null : TimeSpan.FromSeconds((totalBytes - completedBytes - bytes) / speed)));
                }, cancellationToken);
                File.Move(temp, target, overwrite: true);
                }
                // A failure or cancellation leaves no partial copy on the device.
                finally { if (File.Exists(temp)) try { File.Delete(temp); } catch { } }

                // Checked against the metadata size, so a source that changed since it was scanned
                // fails here.
                var copied = new FileInfo(target);
                if (!copied.Exists || copied.Length != track.SizeBytes)
                    throw new IOException($"宫格 {slot.FolderName} 同步校验失败。");
                completedBytes += track.SizeBytes;
                // Single-song entries always use order 1 and the slot-numbered file name.
                savedTracks.Add(new TrackManifest(1, track.OriginalFileName, track.SizeBytes, track.LastWriteUtc.Ticks, targetName));
            }
            // Empty slots also get an entry, so an unchanged empty slot matches on the next run
            // and is skipped.
            manifest.Playlists[slot.FolderName] = new PlaylistManifest { Name = slot.Name, Tracks = savedTracks };
            manifest.HardwareId = device.Config.HardwareId;
            manifest.LastCompletedUtc = DateTime.UtcNow;
        }

        progress?.Report(new SyncProgress(SyncStage.Verifying, "正在写入歌单清单并复核", null, completedBytes, totalBytes, 0, TimeSpan.Zero));
        try
        {
            await WriteJsonAtomicallyAsync(Path.Combine(device.RootPath, ManifestFileName), manifest, cancellationToken);
            await WriteJsonAtomicallyAsync(Path.Combine(device.RootPath, PlaylistListFileName), BuildExport(device, allSlots, manifest), cancellationToken);
        }
        catch (IOException ex)
        {
            throw new IOException("歌曲文件已经写入，但设备根目录无法保存同步清单。请先使用 Windows 的‘检查磁盘’或 chkdsk 修复设备，再重新同步。", ex);
        }
        foreach (var slot in dirty) slot.IsDirty = false;
        TryDeleteLegacyMetadata(device.RootPath);
        progress?.Report(new SyncProgress(SyncStage.Completed, "同步完成，可以安全弹出设备", null, totalBytes, totalBytes, timer.Elapsed.TotalSeconds <= 0 ? 0 : totalBytes / timer.Elapsed.TotalSeconds, TimeSpan.Zero));
        }
        finally { staging.Dispose(); }
    }

    /// <summary>
    /// Compares only the first track, and expects its target to be the slot-numbered file; a set
    /// IsDirty flag, a missing entry, a renamed slot or a different track count means the slot must
    /// be rewritten.
    /// </summary>
    private static bool SingleSongManifestMatches(SyncManifest manifest, PlaylistSlot slot)
    {
        if (slot.IsDirty || !manifest.Playlists.TryGetValue(slot.FolderName, out var saved) || saved.Name != slot.Name || saved.Tracks.Count != slot.Tracks.Count)
            return false;
        // Counts are already equal, so an empty slot matches an empty saved entry.
        if (slot.Tracks.Count == 0) return true;
        var track = slot.Tracks[0];
        var output = saved.Tracks[0];
        return output.OriginalName == track.OriginalFileName && output.SizeBytes == track.SizeBytes
               && output.LastWriteUtcTicks == track.LastWriteUtc.Ticks && output.TargetFile == $"{slot.SlotNumber:000}.mp3";
    }

    /// <summary>
    /// Adds an entry for each slot the manifest lacks, describing the slot's current tracks as if
    /// they were already on the device; existing entries are never replaced.
    /// </summary>
    private static void SeedManifestFromCurrentState(SyncManifest manifest, IReadOnlyList<PlaylistSlot> slots, FrameConfig config)
    {
        var layout = DeviceLayoutProfileFactory.Create(config);
        foreach (var slot in slots)
        {
            if (manifest.Playlists.ContainsKey(slot.FolderName)) continue;
            var trackList = slot.Tracks.OrderBy(x => x.Order).ToList();
            // In the single-song edition every track is named after the slot's one file; after
            // preflight there is at most one.
            var names = config.IsSingleSongEdition
                ? trackList.Select(_ => $"{slot.SlotNumber:000}.mp3").ToList()
                : layout.AllocateTrackFileNames(slot.FolderName, trackList.Count).ToList();
            manifest.Playlists[slot.FolderName] = new PlaylistManifest
            {
                Name = slot.Name,
                Tracks = trackList.Select((track, index) => new TrackManifest(index + 1, track.OriginalFileName, track.SizeBytes,
                    track.LastWriteUtc.Ticks, names[index])).ToList()
            };
        }
    }

    /// <summary>
    /// Builds the PLAYLIST.TXT content for slots that have a manifest entry, taking titles and
    /// artists from the current slot tracks matched by Order and falling back to the file name
    /// without extension and the unknown-artist value.
    /// </summary>
    private static PlaylistExportDocument BuildExport(DeviceInfo device, IReadOnlyList<PlaylistSlot> slots, SyncManifest manifest)
    {
        return new PlaylistExportDocument
        {
            GeneratedAt = DateTime.Now,
            Product = device.DisplayName,
            Playlists = slots.Where(s => manifest.Playlists.ContainsKey(s.FolderName)).Select(s =>
            {
                var saved = manifest.Playlists[s.FolderName];
                return new PlaylistExportItem(s.FolderName, saved.Name, saved.Tracks.Select(t =>
                {
                    var track = s.Tracks.FirstOrDefault(x => x.Order == t.Order);
                    return new TrackExportItem(t.Order, t.TargetFile, t.OriginalName, track?.Title ?? Path.GetFileNameWithoutExtension(t.OriginalName), track?.Artist ?? TrackItem.UnknownArtist);
                }).ToList());
            }).ToList()
        };
    }

    /// <summary>
    /// Compares saved tracks with slot tracks position by position; any difference in original
    /// name, size, timestamp ticks or allocated file name marks the slot dirty.
    /// </summary>
    private static bool ManifestMatches(SyncManifest manifest, PlaylistSlot slot, FrameConfig config)
    {
        if (slot.IsDirty || !manifest.Playlists.TryGetValue(slot.FolderName, out var saved) || saved.Name != slot.Name || saved.Tracks.Count != slot.Tracks.Count) return false;
        var layout = DeviceLayoutProfileFactory.Create(config);
        var expectedNames = layout.AllocateTrackFileNames(slot.FolderName, slot.Tracks.Count);
        for (var index = 0; index < slot.Tracks.Count; index++)
        {
            var track = slot.Tracks[index];
            var expectedFile = expectedNames[index];
            var output = saved.Tracks[index];
            if (output.OriginalName != track.OriginalFileName || output.SizeBytes != track.SizeBytes || output.LastWriteUtcTicks != track.LastWriteUtc.Ticks || output.TargetFile != expectedFile)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Copies in 128 KiB chunks and reports the cumulative count after each one: a 307,200-byte
    /// file reports 131,072, then 262,144, then 307,200. FileMode.Create truncates any leftover
    /// side file, and WriteThrough pushes writes through to the device.
    /// </summary>
    private static async Task CopyWithProgressAsync(string source, string target, Action<long> report, CancellationToken token)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            copied += read;
            report(copied);
        }
        await output.FlushAsync(token);
    }

    /// <summary>
    /// Looks only at the folder's top level: MP3s not in the expected set are deleted unless they
    /// are the startup file, then leftover side files and .part files are removed.
    /// </summary>
    private static void DeleteObsoleteFiles(string folder, HashSet<string> expected, string? protectedPath)
    {
        foreach (var file in Directory.EnumerateFiles(folder, "*.mp3"))
        {
            if (expected.Contains(file)) continue;
            if (protectedPath != null && SamePath(file, protectedPath)) continue;
            File.Delete(file);
        }
        foreach (var leftover in Directory.EnumerateFiles(folder, "*.musicframe-writing")) File.Delete(leftover);
        foreach (var leftover in Directory.EnumerateFiles(folder, "*.part")) File.Delete(leftover);
    }

    /// <summary>
    /// Checks each recorded file by length only, then, when the config requires it, that the
    /// startup file still exists.
    /// </summary>
    private static void VerifyFolder(string folder, IReadOnlyList<TrackManifest> expected, string? protectedPath, bool protectedFileRequired)
    {
        foreach (var output in expected)
        {
            var file = new FileInfo(Path.Combine(folder, output.TargetFile));
            if (!file.Exists || file.Length != output.SizeBytes)
                throw new IOException($"同步校验失败：{output.TargetFile} 大小不一致。");
        }
        if (protectedFileRequired && protectedPath != null && !File.Exists(protectedPath))
            throw new IOException("同步后检测到开机音乐缺失，请重新使用“替换开机音乐”写入。");
    }

    /// <summary>
    /// Returns a full path so SamePath and set comparisons work regardless of how the config writes
    /// folder and file.
    /// </summary>
    private static string? GetProtectedPath(DeviceInfo device)
    {
        var startup = device.Config.StartupAudio;
        return startup == null ? null : Path.GetFullPath(Path.Combine(device.RootPath, startup.Folder, startup.File));
    }

    /// <summary>
    /// Both sides are normalised to full paths and compared case-insensitively.
    /// </summary>
    private static bool SamePath(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws when the root is gone. When the config file exists and the device has a hardware id,
    /// the config is re-read and its id compared, which catches a different card mounted at the
    /// same root; without either, only the root is checked.
    /// </summary>
    private static void EnsureConnected(DeviceInfo device)
    {
        if (!Directory.Exists(device.RootPath) || (File.Exists(device.ConfigPath) && device.Config.HardwareId != null
            && new DeviceDiscoveryService().ReadConfig(device.ConfigPath).HardwareId != device.Config.HardwareId))
            throw new IOException("设备已断开或已更换。重新连接后可再次同步，已完成的文件会被复用。");
    }

    /// <summary>
    /// Tries the current name, then the previous one, then the legacy one. Malformed JSON yields an
    /// empty manifest, so every slot falls back to seeding; I/O errors propagate.
    /// </summary>
    private static async Task<SyncManifest> ReadManifestAsync(string root, CancellationToken token)
    {
        var path = Path.Combine(root, ManifestFileName);
        if (!File.Exists(path)) path = Path.Combine(root, PreviousManifestFileName);
        if (!File.Exists(path)) path = Path.Combine(root, LegacyManifestFileName);
        if (!File.Exists(path)) return new SyncManifest();
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<SyncManifest>(stream, JsonOptions, token) ?? new SyncManifest();
        }
        catch (JsonException) { return new SyncManifest(); }
    }

    private static async Task WriteJsonAtomicallyAsync<T>(string path, T value, CancellationToken token)
    {
        // Fixed short temp names in the same directory as the target: one for the manifest, one
        // for anything else.
        var tempName = Path.GetFileName(path).Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase) ? "MFSYNC.TMP" : "PLAYLST.TMP";
        var temp = Path.Combine(Path.GetDirectoryName(path)!, tempName);
        try
        {
            // The stream is closed before the rename so the file is complete and unlocked when it
            // replaces the target.
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, JsonOptions, token);
                await stream.FlushAsync(token);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) try { File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Each deletion failure is ignored, so leftover older files never fail a sync that already
    /// succeeded.
    /// </summary>
    private static void TryDeleteLegacyMetadata(string root)
    {
        // 在短 ASCII 名称完成验证后删除早期写入的清单和歌单文件，减少 SD 卡根目录条目数。
        foreach (var name in new[] { PreviousManifestFileName, LegacyManifestFileName, LegacyPlaylistListFileName, "歌单清单.json.writing", "MUSICFRAME_SYNC.json.writing" })
        {
            var path = Path.Combine(root, name);
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Temporary copies of device-resident sources, owned by the sync run and deleted on Dispose.
    /// </summary>
    private sealed class StagingSnapshot : IDisposable
    {
        private readonly string? _directory;
        private readonly Dictionary<string, string> _files;
        private StagingSnapshot(string? directory, Dictionary<string, string> files)
        {
            _directory = directory;
            _files = files;
        }
        /// <summary>
        /// Keys are normalised full paths; a source that was not staged is returned unchanged, so
        /// callers can pass every source through this.
        /// </summary>
        public string Resolve(string source) => _files.TryGetValue(Path.GetFullPath(source), out var staged) ? staged : source;
        public static async Task<StagingSnapshot> CreateAsync(string deviceRoot, IEnumerable<TrackItem> tracks, CancellationToken token)
        {
            // Only distinct sources located inside the device root are staged; all others are read
            // in place.
            var unique = tracks.Select(x => Path.GetFullPath(x.SourcePath)).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => IsInside(path, deviceRoot)).ToList();
            // With nothing to stage no directory is created and Dispose does nothing.
            if (unique.Count == 0) return new StagingSnapshot(null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            var directory = Path.Combine(Path.GetTempPath(), "MusicFrameAssistant", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var source in unique)
                {
                    token.ThrowIfCancellationRequested();
                    // Random names keep sources that share a file name from colliding.
                    var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".mp3");
                    await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
                    await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                    await input.CopyToAsync(output, 128 * 1024, token);
                    map[source] = target;
                }
                return new StagingSnapshot(directory, map);
            }
            catch
            {
                // On failure or cancellation the partly filled directory is removed and the
                // exception rethrown.
                try { Directory.Delete(directory, recursive: true); } catch { }
                throw;
            }
        }
        private static bool IsInside(string path, string root)
        {
            // With root E:\, E:\02\a.mp3 gives 02\a.mp3 (inside); ..\x starts with .. (outside); a
            // path on another drive comes back rooted (outside).
            var relative = Path.GetRelativePath(Path.GetFullPath(root), path);
            return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
        }
        /// <summary>
        /// Deletion errors are ignored so disposal in the sync's finally never masks an earlier
        /// exception.
        /// </summary>
        public void Dispose()
        {
            if (_directory != null) try { Directory.Delete(_directory, recursive: true); } catch { }
        }
    }
}
