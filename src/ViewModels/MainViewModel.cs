/*
 * Drives the music frame window: a two-second timer looks for a connected frame, and the view
 * model rebuilds the grid of playlist slots from the device's config and reads back the MP3s
 * already stored on it. Importing, adding, swapping, reordering and removing songs only change the
 * in-memory slots and mark them dirty; the device is written only when a sync or startup-audio
 * replacement runs. Conversion, sync and replacement share one cancellation source and the
 * IsSyncing flag, which blocks edits, scanning and most commands while work is running.
 * CanSafelyEject becomes true only after a write completes, and each later slot or track edit
 * clears it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MusicFrameAssistant.Infrastructure;
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant.ViewModels;

/// <summary>
/// Disposable so the polling timer, the preview player and any running operation can be shut down
/// when the window closes.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly DeviceDiscoveryService _devices = new();
    private readonly PlaylistImportService _importer = new();
    private readonly AudioConversionService _converter = new(null, null);
    private readonly SyncService _sync = new();
    private readonly DeviceEjectService _eject = new();
    private readonly AppSettingsService _settingsService = new();
    private readonly Mp3MetadataReader _metadata = new();
    /// <summary>
    /// One shared player serves all previews; _previewTrack records which track it currently holds.
    /// </summary>
    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _deviceTimer;

    private DeviceInfo? _device;
    private PlaylistSlot? _selectedPlaylist;
    private TrackItem? _previewTrack;
    /// <summary>
    /// True only while _previewTrack is loaded but paused; PlayTrack uses it to decide whether a
    /// second click resumes or pauses.
    /// </summary>
    private bool _previewPaused;
    private string _status = "正在查找音乐相框…";
    private double _progressPercent;
    private string _currentFile = "";
    private string _speedText = "--";
    private string _remainingText = "--:--";
    private bool _isSyncing;
    private bool _canSafelyEject;
    /// <summary>
    /// These starting values are replaced by the saved defaults in the constructor, and they only
    /// govern the layout while no device is connected.
    /// </summary>
    private int _manualGridCount = 16;
    private string _manualEdition = "classic";
    /// <summary>
    /// Root path of the device last connected. ScanDevices compares against it so the same device
    /// is not reconnected on every tick, because reconnecting would rebuild the slots and drop
    /// unsynced edits.
    /// </summary>
    private string? _lastDeviceRoot;
    /// <summary>
    /// Non-null only while a conversion, sync or startup-audio replacement runs; each of these
    /// creates it and disposes it in its finally block, and CancelSyncCommand cancels it.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    private AppSettings _settings;

    public ObservableCollection<PlaylistSlot> Playlists { get; } = [];
    public ObservableCollection<string> ActivityLog { get; } = [];
    /// <summary>
    /// Pairs a display label with the edition key; the "listening" key is the one compared
    /// elsewhere to tell multi-song mode from single-song mode.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> EditionOptions { get; } = new[]
    {
        new KeyValuePair<string, string>("经典版", "classic"),
        new KeyValuePair<string, string>("循环版", "loop"),
        new KeyValuePair<string, string>("畅听版", "listening")
    };
    /// <summary>
    /// Same set of counts that SetManualGrid accepts; any other value is ignored there.
    /// </summary>
    public IReadOnlyList<int> GridOptions { get; } = [1, 9, 12, 16];

    public MainViewModel()
    {
        // Settings are loaded first so the saved default edition and grid count are in place
        // before the first BuildSlots call.
        _settings = _settingsService.Load();
        _manualEdition = _settings.DefaultEdition;
        _manualGridCount = _settings.DefaultGridCount;

        SelectPlaylistCommand = new RelayCommand(p => SelectPlaylist((PlaylistSlot)p!));
        // Removing is allowed only with a selected slot and no running operation, because removal
        // edits that slot's track list.
        RemoveTrackCommand = new RelayCommand(p => RemoveTrack((TrackItem)p!), _ => SelectedPlaylist is not null && !IsSyncing);
        PlayTrackCommand = new RelayCommand(p => PlayTrack((TrackItem)p!));
        // A failed preview resets the player and the track's playing flag, then reports the
        // exception message, or a generic text when there is none.
        _player.MediaFailed += (_, e) =>
        {
            StopPreview();
            Status = $"试听失败：{e.ErrorException?.Message ?? "无法播放该音频"}";
        };
        _player.MediaEnded += (_, _) =>
        {
            StopPreview();
            Status = "试听结束";
        };
        SyncCurrentCommand = new AsyncRelayCommand(_ => SyncCurrentAsync(), _ => Device is not null && SelectedPlaylist is not null && !IsSyncing);
        // Enabled only when at least one slot has unsynced changes, since SyncAllAsync sends only
        // dirty slots.
        SyncAllCommand = new AsyncRelayCommand(_ => SyncAllAsync(), _ => Device is not null && Playlists.Any(x => x.IsDirty) && !IsSyncing);
        // Only signals the token; the running operation's OperationCanceledException handler sets
        // the status and its finally block clears IsSyncing.
        CancelSyncCommand = new RelayCommand(_ => _syncCts?.Cancel(), _ => IsSyncing);
        SetGridCommand = new RelayCommand(p => SetManualGrid(Convert.ToInt32(p)));
        // A null parameter falls back to the "classic" edition.
        SetEditionCommand = new RelayCommand(p => SetManualEdition(Convert.ToString(p) ?? "classic"));
        SafeEjectCommand = new AsyncRelayCommand(_ => SafeEjectAsync(), _ => Device is not null && CanSafelyEject && !IsSyncing);

        // A DispatcherTimer ticks on the UI thread, so ScanDevices can change bound properties and
        // the Playlists collection directly.
        _deviceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _deviceTimer.Tick += (_, _) => ScanDevices();
        _deviceTimer.Start();

        // Slots are built from the manual grid first so the window has a grid even with no device;
        // if ScanDevices then finds one, Connect rebuilds them from the device config.
        BuildSlots(ManualGridCount);
        ScanDevices();
    }

    public string AppVersion => "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.7.5");

    public DeviceInfo? Device
    {
        get => _device;
        private set
        {
            // Dependent properties are raised only when the device reference actually changes.
            if (Set(ref _device, value))
            {
                // Losing the device also withdraws the eject option, so the eject command cannot
                // target a drive that has gone.
                if (value is null)
                    CanSafelyEject = false;

                Raise(nameof(DeviceConnected));
                Raise(nameof(DeviceName));
                Raise(nameof(CapacityText));
                Raise(nameof(IsSingleSongMode));
                Raise(nameof(GridColumns));
                Raise(nameof(CanReplaceStartupAudio));
                Raise(nameof(StartupAudioLocationText));
                RaiseModeText();
            }
        }
    }

    public bool DeviceConnected => Device is not null;
    public string DeviceName => Device?.DisplayName ?? "未连接设备";
    public string CapacityText => Device is null
        ? "请连接相框或手动选择设备"
        : $"可用空间：{FormatBytes(Device.AvailableBytes)} / {FormatBytes(Device.TotalBytes)}";

    public PlaylistSlot? SelectedPlaylist
    {
        get => _selectedPlaylist;
        private set { if (Set(ref _selectedPlaylist, value)) Raise(nameof(HasSelection)); }
    }
    public bool HasSelection => SelectedPlaylist is not null;

    public string Status { get => _status; private set => Set(ref _status, value); }
    public double ProgressPercent { get => _progressPercent; private set => Set(ref _progressPercent, value); }
    public string CurrentFile { get => _currentFile; private set => Set(ref _currentFile, value); }
    public string SpeedText { get => _speedText; private set => Set(ref _speedText, value); }
    public string RemainingText { get => _remainingText; private set => Set(ref _remainingText, value); }
    /// <summary>
    /// CanEdit and CanReplaceStartupAudio depend on this flag, so both are raised whenever it
    /// flips.
    /// </summary>
    public bool IsSyncing { get => _isSyncing; private set { if (Set(ref _isSyncing, value)) { Raise(nameof(CanEdit)); Raise(nameof(CanReplaceStartupAudio)); } } }
    public bool CanEdit => !IsSyncing;
    public bool CanSafelyEject { get => _canSafelyEject; private set => Set(ref _canSafelyEject, value); }
    public int ManualGridCount { get => _manualGridCount; private set { if (Set(ref _manualGridCount, value)) Raise(nameof(GridColumns)); } }
    public string ManualEdition { get => _manualEdition; private set { if (Set(ref _manualEdition, value)) { Raise(nameof(IsSingleSongMode)); RaiseModeText(); } } }
    /// <summary>
    /// The device config decides when connected. With no device, every edition except "listening"
    /// counts as single-song, so manual "classic" gives true and manual "listening" gives false.
    /// </summary>
    public bool IsSingleSongMode => Device?.Config.IsSingleSongEdition ?? !ManualEdition.Equals("listening", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Maps the grid count to columns: 1 gives 1, 16 gives 4, and 9, 12 or any other count gives 3.
    /// </summary>
    public int GridColumns => (Device?.Config.GridCount ?? ManualGridCount) switch { 1 => 1, 16 => 4, _ => 3 };
    public string SyncHintLine1 => IsSingleSongMode
        ? "仅同步当前宫格：只更新 01 文件夹中对应的编号歌曲。"
        : "仅同步当前歌单：只更新当前数字文件夹。";
    public string SyncHintLine2 => IsSingleSongMode
        ? "同步全部更改：只更新发生变化的编号歌曲。"
        : "同步全部更改：只更新发生变化的歌单文件夹。";
    public string SyncCurrentButtonText => IsSingleSongMode ? "仅同步当前宫格" : "仅同步当前歌单";
    public string CurrentPanelTitle => IsSingleSongMode ? "当前宫格" : "当前歌单";
    public bool CanReplaceStartupAudio => Device is not null && !IsSyncing;
    public string StartupAudioLocationText
    {
        get
        {
            var startup = Device?.Config.StartupAudio;
            return startup is null ? "连接设备后可替换开机音乐" : $"开机音乐位置：{startup.Folder}/{startup.File}";
        }
    }

    public RelayCommand SelectPlaylistCommand { get; }
    public RelayCommand RemoveTrackCommand { get; }
    public RelayCommand PlayTrackCommand { get; }
    public AsyncRelayCommand SyncCurrentCommand { get; }
    public AsyncRelayCommand SyncAllCommand { get; }
    public RelayCommand CancelSyncCommand { get; }
    public RelayCommand SetGridCommand { get; }
    public RelayCommand SetEditionCommand { get; }
    public AsyncRelayCommand SafeEjectCommand { get; }

    /// <summary>
    /// The root is opened with the current manual grid count and edition; on failure a warning is
    /// shown and the current device stays as it was.
    /// </summary>
    public void ConnectManually(string root)
    {
        try { Connect(_devices.OpenManually(root, ManualGridCount, ManualEdition)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "无法识别设备", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Replaces the slot's whole track list with the supported files found in the folder, up to the
    /// effective limit, and renames the slot after the folder; ignored while an operation runs.
    /// </summary>
    public async Task ImportFolderAsync(PlaylistSlot slot, string folder)
    {
        if (IsSyncing) return;
        try
        {
            var limit = EffectiveTrackLimit;
            var files = AudioConversionService.ReadSupportedFiles(folder, limit);
            var tracks = await PrepareTracksAsync(files);
            // Clearing happens only after conversion succeeds, so a failed import leaves the
            // slot's previous tracks intact.
            slot.Tracks.Clear();
            foreach (var track in tracks) slot.Tracks.Add(track);
            slot.Name = new DirectoryInfo(folder).Name;
            slot.SourceFolder = folder;
            slot.IsDirty = true;
            CanSafelyEject = false;
            slot.Refresh();
            SelectPlaylist(slot);
            Status = $"已导入 {slot.Name}，等待同步";
            AddActivity($"导入文件夹“{slot.Name}”，共 {slot.Tracks.Count} 首");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Validates the whole batch before any conversion: a single unsupported file, or a total over
    /// the limit, rejects every file. For example, 95 tracks plus 5 new ones against a limit of 99
    /// gives 100 and is refused.
    /// </summary>
    public async Task AddFilesAsync(PlaylistSlot slot, IEnumerable<string> paths)
    {
        if (IsSyncing) return;
        try
        {
            var files = paths.ToList();
            if (files.Any(path => !AudioConversionService.IsSupported(path)))
                throw new InvalidDataException("存在不支持的音频格式。支持 MP3、WAV、FLAC、APE、M4A/AAC、WMA、OGG 等格式。");
            var limit = EffectiveTrackLimit;
            if (slot.Tracks.Count + files.Count > limit)
                throw new InvalidDataException($"歌曲数量不能超过 {limit} 首。");
            var tracks = await PrepareTracksAsync(files);
            foreach (var track in tracks)
            {
                // Numbering continues after the existing tracks, so a slot holding 3 tracks gives
                // the new ones orders 4, 5 and so on.
                track.Order = slot.Tracks.Count + 1;
                slot.Tracks.Add(track);
            }
            slot.IsDirty = true;
            CanSafelyEject = false;
            slot.Refresh();
            SelectPlaylist(slot);
            Status = $"已添加 {files.Count} 首歌曲，等待同步";
            AddActivity($"向宫格 {slot.FolderName} 添加 {files.Count} 首歌曲");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "添加失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Single-song path: the slot gets exactly this one track and is named after its title, with
    /// the file's folder kept as the source folder.
    /// </summary>
    public async Task SetSingleTrackAsync(PlaylistSlot slot, string path)
    {
        if (IsSyncing) return;
        try
        {
            if (!AudioConversionService.IsSupported(path))
                throw new InvalidDataException("不支持这个音频或视频格式。");

            var original = new FileInfo(path);
            if (!original.Exists)
                throw new FileNotFoundException("歌曲文件不存在。", path);

            // One path goes in, so the first prepared track is the one for this slot.
            var tracks = await PrepareTracksAsync([path]);
            var track = tracks[0];
            slot.Tracks.Clear();
            slot.Tracks.Add(track);
            slot.Name = track.Title;
            slot.SourceFolder = original.DirectoryName;
            slot.IsDirty = true;
            CanSafelyEject = false;
            slot.Refresh();
            SelectPlaylist(slot);
            Status = $"宫格 {slot.FolderName} 已选择：{original.Name}";
            AddActivity($"宫格 {slot.FolderName} 选择歌曲“{track.Title}”");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Exchanges the names, source folders and tracks of two slots while the slot numbers stay in
    /// place; both are marked dirty so the next sync rewrites both.
    /// </summary>
    public void SwapPlaylists(PlaylistSlot source, PlaylistSlot target)
    {
        if (ReferenceEquals(source, target) || IsSyncing) return;
        // Both snapshots are taken before either Apply, so the second Apply still sees the
        // source's original contents.
        var sourceState = Snapshot(source);
        var targetState = Snapshot(target);
        Apply(source, targetState);
        Apply(target, sourceState);
        source.IsDirty = target.IsDirty = true;
        CanSafelyEject = false;
        SelectPlaylist(target);
    }

    /// <summary>
    /// Drag-reorder within the selected slot: the source track takes the target's index. For A, B,
    /// C, D with A dropped on C, indexes 0 to 2 give B, C, A, D, which are then renumbered 1 to 4.
    /// </summary>
    public void MoveTrack(TrackItem source, TrackItem target)
    {
        var playlist = SelectedPlaylist;
        if (playlist is null || ReferenceEquals(source, target) || !playlist.Tracks.Contains(source) ||
            !playlist.Tracks.Contains(target) || IsSyncing) return;
        var from = playlist.Tracks.IndexOf(source);
        var to = playlist.Tracks.IndexOf(target);
        playlist.Tracks.Move(from, to);
        for (var i = 0; i < playlist.Tracks.Count; i++) playlist.Tracks[i].Order = i + 1;
        playlist.IsDirty = true;
        CanSafelyEject = false;
    }

    /// <summary>
    /// Skipped during any operation so a running sync is not interrupted by a reconnect. Only the
    /// first discovered device is considered, and it connects only when its root differs from the
    /// last one.
    /// </summary>
    private void ScanDevices()
    {
        if (IsSyncing) return;
        var discovered = _devices.FindConnectedDevices().FirstOrDefault();
        if (discovered is not null && !string.Equals(discovered.RootPath, _lastDeviceRoot, StringComparison.OrdinalIgnoreCase))
        {
            Connect(discovered);
            return;
        }
        // The unrecognized-drive hint is shown only when nothing is connected, asking the user to
        // pick the edition and grid and then choose the device by hand.
        if (discovered is null && Device is null && _devices.FindUnrecognizedRemovableRoots().Count > 0)
            Status = "检测到未识别的 U 盘：请选择普通/畅听及宫格，再点击“选择设备”";
        else if (Device is not null && !Directory.Exists(Device.RootPath))
        {
            // A connected device counts as disconnected once its root directory no longer exists.
            Device = null;
            // Clearing the remembered root lets the same drive reconnect on a later tick when it
            // returns.
            _lastDeviceRoot = null;
            Status = "设备已断开，请重新连接";
        }
    }

    /// <summary>
    /// Device is set before BuildSlots so IsSingleSongMode already reflects the device config when
    /// the empty-slot hints are chosen. Rebuilding discards any unsynced in-memory edits.
    /// </summary>
    private void Connect(DeviceInfo device)
    {
        CanSafelyEject = false;

        Device = device;
        _lastDeviceRoot = device.RootPath;
        // Copying the device layout into the manual values keeps the grid the same if the device
        // is later removed.
        ManualGridCount = device.Config.GridCount;
        ManualEdition = device.Config.Edition;
        Raise(nameof(IsSingleSongMode));
        BuildSlots(device.Config.GridCount);
        LoadExistingPlaylists(device);
        Status = "设备识别正常";
    }

    /// <summary>
    /// Replaces all slots with count empty ones numbered from 1 and selects the first, or none when
    /// count is 0; the hint text depends on the mode at build time.
    /// </summary>
    private void BuildSlots(int count)
    {
        Playlists.Clear();
        for (var i = 1; i <= count; i++)
            Playlists.Add(new PlaylistSlot
            {
                SlotNumber = i,
                EmptyHint = IsSingleSongMode ? "拖入一首歌曲" : "拖入歌曲文件夹"
            });
        SelectPlaylist(Playlists.FirstOrDefault());
    }

    /// <summary>
    /// With a device connected, only the manual values change; the slots stay as the device config
    /// defines them.
    /// </summary>
    private void SetManualGrid(int count)
    {
        if (count is not (1 or 9 or 12 or 16) || IsSyncing)
            return;

        // A one-slot grid only works in the multi-song "listening" edition, so the edition is
        // switched before the count changes.
        if (count == 1)
            ManualEdition = "listening";

        ManualGridCount = count;

        if (Device is null)
            BuildSlots(count);
    }

    /// <summary>
    /// Choosing a non-"listening" edition on a one-slot grid moves the grid to 9. For example, grid
    /// 1 plus "classic" gives 9 empty slots when no device is connected.
    /// </summary>
    private void SetManualEdition(string edition)
    {
        if (IsSyncing)
            return;

        if (ManualGridCount == 1 && !edition.Equals("listening", StringComparison.OrdinalIgnoreCase))
            ManualGridCount = 9;

        ManualEdition = edition;

        if (Device is null)
            BuildSlots(ManualGridCount);
    }

    /// <summary>
    /// Rebuilds slot contents from files already on the device. The current playlist list file is
    /// preferred, with the legacy file name as a fallback, and property names are matched
    /// case-insensitively. Any exception stops the remaining slots and is reported only in Status.
    /// </summary>
    private void LoadExistingPlaylists(DeviceInfo device)
    {
        try
        {
            var exportPath = Path.Combine(device.RootPath, SyncService.PlaylistListFileName);
            if (!File.Exists(exportPath)) exportPath = Path.Combine(device.RootPath, SyncService.LegacyPlaylistListFileName);
            var export = File.Exists(exportPath) ? JsonSerializer.Deserialize<PlaylistExportDocument>(File.ReadAllText(exportPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null;
            foreach (var slot in Playlists)
            {
                // Saved names are matched to slots by folder name; without a match, default names
                // are used below.
                var exportSlot = export?.Playlists.FirstOrDefault(x => x.Folder == slot.FolderName);
                // Single-song editions keep every slot's song in folder "01"; other editions use
                // one folder per slot.
                var folder = Path.Combine(device.RootPath, device.Config.IsSingleSongEdition ? "01" : slot.FolderName);
                if (!Directory.Exists(folder)) continue;

                // 文件名就是相框的宫格编号：只在第 01 文件夹放 001.mp3～016.mp3。
                // 读取时也按编号匹配，避免把其他文件顺序误当成宫格顺序。
                var files = device.Config.IsSingleSongEdition
                    ? (new[] { Path.Combine(folder, $"{slot.SlotNumber:000}.mp3") }
                        .Where(File.Exists)
                        .Where(path => !IsProtected(device, path))
                        .ToList())
                    : Directory.EnumerateFiles(folder, "*.mp3")
                        .OrderBy(x => x)
                        .Where(path => !IsProtected(device, path))
                        .ToList();
                // Slots without matching files stay empty and keep their default name.
                if (files.Count == 0) continue;

                slot.Name = exportSlot?.Name ?? $"歌单 {slot.FolderName}";

                foreach (var item in files.Select((path, index) => new { path, index }))
                {
                    var info = new FileInfo(item.path);
                    // The original file name from the saved list is shown when the device file
                    // name matches, compared case-insensitively; otherwise the device file name is
                    // used.
                    var originalName = exportSlot?.Tracks.FirstOrDefault(x => x.File.Equals(info.Name, StringComparison.OrdinalIgnoreCase))?.OriginalName ?? info.Name;
                    var tags = _metadata.Read(info.FullName);
                    slot.Tracks.Add(new TrackItem
                    {
                        SourcePath = info.FullName,
                        OriginalFileName = originalName,
                        EmbeddedTitle = tags.Title,
                        EmbeddedArtist = tags.Artist,
                        CoverData = tags.CoverData,
                        SizeBytes = info.Length,
                        LastWriteUtc = info.LastWriteTimeUtc,
                        Order = item.index + 1
                    });
                }
                slot.Refresh();
                // Cleared after Refresh because freshly loaded contents already match the device.
                slot.IsDirty = false;
            }
        }
        catch (Exception ex) { Status = "设备已连接，但读取现有歌单失败：" + ex.Message; }
    }

    private async Task SyncCurrentAsync()
    {
        if (SelectedPlaylist is not null)
            await RunSyncAsync([SelectedPlaylist]);
    }

    /// <summary>
    /// The dirty slots are copied into a list at the start, so later edits do not change what this
    /// sync sends.
    /// </summary>
    private async Task SyncAllAsync()
    {
        await RunSyncAsync(Playlists.Where(x => x.IsDirty).ToList());
    }


    /// <summary>
    /// Two phases share one token: the chosen file is converted when needed, then written to the
    /// device's configured startup-audio location. Refused without a configured location or without
    /// user confirmation; CanSafelyEject is set only after both phases succeed.
    /// </summary>
    public async Task ReplaceStartupAudioAsync(string sourcePath)
    {
        if (Device is null || IsSyncing) return;
        var startup = Device.Config.StartupAudio;
        if (startup is null)
        {
            MessageBox.Show("设备没有配置开机音乐位置。", "无法替换", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show($"将把所选音频写入设备的 {startup.Folder}/{startup.File}。\n软件会检查实际格式，必要时转换为 MP3。\n电脑中的原文件不会被修改，是否继续？", "替换开机音乐", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;

        CanSafelyEject = false;
        _syncCts = new CancellationTokenSource();
        IsSyncing = true;
        try
        {
            var conversionProgress = new Progress<AudioConversionProgress>(p =>
            {
                Status = p.Message;
                CurrentFile = p.CurrentFile;
                ProgressPercent = p.Percent;
                SpeedText = p.CompletedFiles < p.TotalFiles ? "转换中" : "--";
                RemainingText = "--:--";
            });
            // A single source path goes in, so the first result holds the MP3 to write and whether
            // it was converted.
            var converted = await _converter.ConvertFilesAsync([sourcePath], conversionProgress, _syncCts.Token);

            var progress = new Progress<SyncProgress>(p =>
            {
                Status = p.Message;
                CurrentFile = p.CurrentFile ?? "";
                ProgressPercent = p.Percent;
                // Bytes per second are shown in KB/s with no decimals, for example 2,560,000 B/s
                // shows as 2500 KB/s.
                SpeedText = p.BytesPerSecond > 0 ? $"{p.BytesPerSecond / 1024:F0} KB/s" : "--";
                // Whole minutes followed by the seconds part, for example 125 seconds shows as
                // 02:05.
                RemainingText = p.Remaining is null ? "--:--" : $"{(int)p.Remaining.Value.TotalMinutes:00}:{p.Remaining.Value.Seconds:00}";
            });

            await _sync.ReplaceStartupAudioAsync(Device, converted[0].Mp3Path, progress, _syncCts.Token);
            CanSafelyEject = true;
            AddActivity($"替换开机音乐：{startup.Folder}/{startup.File}，源文件 {Path.GetFileName(sourcePath)}{(converted[0].WasConverted ? "（已自动转换）" : "")}");
            MessageBox.Show($"开机音乐已替换并校验完成。\n保存位置：{startup.Folder}/{startup.File}\n\n请点击底部“安全弹出设备”后再拔线。", "替换完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) { Status = "开机音乐替换已取消"; }
        catch (Exception ex) { Status = "开机音乐替换失败"; MessageBox.Show(ex.Message, "替换失败", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsSyncing = false; _syncCts.Dispose(); _syncCts = null; }
    }

    /// <summary>
    /// Runs the preflight check, asks for confirmation, then syncs the given slots with progress
    /// and cancellation. The estimate shown is at least one minute, so 0.3 minutes shows as 1 and
    /// 2.6 shows as 3.
    /// </summary>
    private async Task RunSyncAsync(IReadOnlyList<PlaylistSlot> slots)
    {
        if (Device is null) return;
        // Cleared before the checks, so a failed preflight or a declined confirmation still leaves
        // eject disabled.
        CanSafelyEject = false;
        var preflight = _sync.Preflight(Device, slots);
        if (!preflight.CanSync)
        {
            MessageBox.Show(string.Join(Environment.NewLine, preflight.Errors), "同步前检查未通过", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show($"将同步 {slots.Count} 个歌单、{preflight.TrackCount} 首歌曲。\n预计约 {Math.Max(1, preflight.EstimatedTime.TotalMinutes):F0} 分钟，是否继续？", "同步前确认", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        _syncCts = new CancellationTokenSource();
        IsSyncing = true;
        var progress = new Progress<SyncProgress>(p =>
        {
            Status = p.Message;
            CurrentFile = p.CurrentFile ?? "";
            ProgressPercent = p.Percent;
            SpeedText = p.BytesPerSecond > 0 ? $"{p.BytesPerSecond / 1024:F0} KB/s" : "--";
            RemainingText = p.Remaining is null ? "--:--" : $"{(int)p.Remaining.Value.TotalMinutes:00}:{p.Remaining.Value.Seconds:00}";
        });
        try
        {
            // The full slot list goes along with the slots to write, next to the subset being
            // synced.
            await _sync.SyncAsync(Device, Playlists.ToList(), slots, progress, _syncCts.Token);
            CanSafelyEject = true;
            AddActivity($"同步完成：{slots.Count} 个宫格，{preflight.TrackCount} 首歌曲，设备 {Device.DisplayName}");
            MessageBox.Show("同步与校验均已完成。请点击界面底部的“安全弹出设备”，提示成功后再拔出相框。", "同步完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) { Status = "同步已取消；再次同步时会重新检查并续传"; }
        catch (Exception ex) { Status = "同步中断"; MessageBox.Show(ex.Message, "同步未完成", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsSyncing = false; _syncCts.Dispose(); _syncCts = null; }
    }

    /// <summary>
    /// Asks the system to eject the device; on failure a warning is shown and the eject option
    /// stays on. Device is not cleared here: ScanDevices drops it once the root directory is gone.
    /// </summary>
    private async Task SafeEjectAsync()
    {
        if (Device is null) return;
        var result = _eject.RequestEject(Device);
        Status = result.Message;
        if (!result.Success)
        {
            MessageBox.Show(result.Message, "无法安全弹出", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CanSafelyEject = false;
        // The success message is delayed by 1.5 seconds, after the status text already shows the
        // result.
        await Task.Delay(1500);
        MessageBox.Show(result.Message, "安全弹出设备", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns a copy so a settings dialog can edit it without changing the live settings until
    /// ApplySettings is called.
    /// </summary>
    public AppSettings GetSettingsCopy() => new()
    {
        DefaultEdition = _settings.DefaultEdition,
        DefaultGridCount = _settings.DefaultGridCount,
        TutorialUrl = _settings.TutorialUrl
    };

    /// <summary>
    /// Saves first, so if saving throws, the in-memory settings keep their old values. The new
    /// defaults only rebuild the grid when no device is connected, and that rebuild drops any
    /// unsynced slot contents.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        _settingsService.Save(settings);
        _settings = settings;
        if (Device is null)
        {
            ManualEdition = settings.DefaultEdition;
            ManualGridCount = settings.DefaultGridCount;
            BuildSlots(ManualGridCount);
        }
        Status = "设置已保存";
        AddActivity("更新应用设置");
    }

    public bool OpenTutorial()
    {
        // A tutorial URL in the device config wins over the one in the app settings.
        var url = string.IsNullOrWhiteSpace(Device?.Config.TutorialUrl) ? _settings.TutorialUrl : Device!.Config.TutorialUrl;
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Only absolute http or https addresses are opened; anything else returns false without
        // starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            AddActivity("打开使用教程：" + url);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法打开教程", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }
    }

    /// <summary>
    /// Entries are joined with blank lines between them, newest first, as AddActivity stores them.
    /// </summary>
    public string GetActivityText()
    {
        return ActivityLog.Count == 0 ? "本次运行暂时没有导入或同步记录。" : string.Join(Environment.NewLine + Environment.NewLine, ActivityLog);
    }

    public string GetDeviceInfoText()
    {
        if (Device is null)
            return "尚未连接音乐相框。\n\n请通过 Type-C 连接设备，并确认设备根目录存在 FRAME_CONFIG.json。";

        var config = Device.Config;
        var rule = config.IsSingleSongEdition
            ? "每个宫格一首歌；统一存放于 01 文件夹，文件名为 001.mp3～016.mp3。"
            : "每个宫格一个文件夹；文件夹为 01～16，歌曲为 001.mp3、002.mp3……";
        // Single-song editions report a limit of one track per slot whatever the config's maximum
        // says.
        return $"产品型号：{config.Model}\n版本：{config.EditionDisplayName}\n宫格数量：{config.GridCount}\n设备盘符：{Device.RootPath}\n{CapacityText}\n单歌单上限：{(config.IsSingleSongEdition ? 1 : config.MaxTracksPerPlaylist)} 首\n目录规则：{rule}\n开机音：{(config.StartupAudio is null ? "未配置" : config.StartupAudio.Folder + "/" + config.StartupAudio.File)}\n教程网址：{(string.IsNullOrWhiteSpace(config.TutorialUrl) ? _settings.TutorialUrl : config.TutorialUrl)}\n硬件ID：{config.HardwareId ?? "未配置"}";
    }

    /// <summary>
    /// Newest entries go first and the log is capped at 100, with the oldest trimmed from the end.
    /// </summary>
    private void AddActivity(string message)
    {
        ActivityLog.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
        while (ActivityLog.Count > 100) ActivityLog.RemoveAt(ActivityLog.Count - 1);
    }

    private void RaiseModeText()
    {
        Raise(nameof(SyncHintLine1));
        Raise(nameof(SyncHintLine2));
        Raise(nameof(SyncCurrentButtonText));
        Raise(nameof(CurrentPanelTitle));
    }

    /// <summary>
    /// Keeps each slot's IsSelected flag in step with SelectedPlaylist; passing null clears every
    /// flag.
    /// </summary>
    private void SelectPlaylist(PlaylistSlot? slot)
    {
        foreach (var playlist in Playlists) playlist.IsSelected = ReferenceEquals(playlist, slot);
        SelectedPlaylist = slot;
    }

    /// <summary>
    /// Removes the track only from the in-memory slot, then renumbers the rest from 1; the device
    /// changes only after a sync. A track that is being previewed is stopped first.
    /// </summary>
    private void RemoveTrack(TrackItem track)
    {
        if (SelectedPlaylist is null || track is null) return;
        if (ReferenceEquals(track, _previewTrack)) StopPreview();
        SelectedPlaylist.Tracks.Remove(track);
        for (var i = 0; i < SelectedPlaylist.Tracks.Count; i++) SelectedPlaylist.Tracks[i].Order = i + 1;
        SelectedPlaylist.IsDirty = true;
        CanSafelyEject = false;
        SelectedPlaylist.Refresh();
        Status = $"已从歌单移除：{track.Title}；同步后才会更新相框，电脑原文件不会删除。";
    }

    /// <summary>
    /// Clicking the previewed track toggles between pause and resume; clicking another track stops
    /// the current preview and opens the new file. A missing file is reported before the player is
    /// touched.
    /// </summary>
    private void PlayTrack(TrackItem track)
    {
        if (track is null) return;
        if (ReferenceEquals(track, _previewTrack))
        {
            if (_previewPaused)
            {
                _player.Play();
                _previewPaused = false;
                track.IsPlaying = true;
                Status = $"继续试听：{track.Title}";
            }
            else
            {
                _player.Pause();
                _previewPaused = true;
                track.IsPlaying = false;
                Status = $"已暂停：{track.Title}";
            }
            return;
        }

        StopPreview();
        if (!File.Exists(track.SourcePath))
        {
            Status = "试听失败：歌曲文件不存在，请重新导入。";
            return;
        }

        try
        {
            _previewTrack = track;
            _player.Open(new Uri(track.SourcePath));
            _player.Play();
            track.IsPlaying = true;
            Status = $"正在试听：{track.Title}";
        }
        catch (Exception ex)
        {
            StopPreview();
            Status = $"试听失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Can be called with no active preview; it then only stops the player and resets the preview
    /// fields.
    /// </summary>
    private void StopPreview()
    {
        _player.Stop();
        if (_previewTrack is not null) _previewTrack.IsPlaying = false;
        _previewTrack = null;
        _previewPaused = false;
    }

    /// <summary>
    /// The tracks are copied into a new list, so when Apply clears a slot's collection the snapshot
    /// still holds them.
    /// </summary>
    private static (string, string, List<TrackItem>) Snapshot(PlaylistSlot slot) => (slot.Name, slot.SourceFolder, slot.Tracks.ToList());
    private static void Apply(PlaylistSlot slot, (string Name, string Folder, List<TrackItem> Tracks) state)
    {
        slot.Name = state.Name;
        slot.SourceFolder = state.Folder;
        slot.Tracks.Clear();
        foreach (var track in state.Tracks) slot.Tracks.Add(track);
        slot.Refresh();
    }
    /// <summary>
    /// True when the path is the configured startup-audio file, comparing full paths
    /// case-insensitively, so that file is never loaded as a playlist track; false when no startup
    /// audio is configured.
    /// </summary>
    private static bool IsProtected(DeviceInfo device, string path)
    {
        var startup = device.Config.StartupAudio;
        return startup is not null && Path.GetFullPath(path).Equals(Path.GetFullPath(Path.Combine(device.RootPath, startup.Folder, startup.File)), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Converts bytes to binary gigabytes with one decimal, for example 16,106,127,360 bytes shows
    /// as 15.0 GB.
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1024d / 1024 / 1024:F1} GB";


    /// <summary>
    /// The limit is 1 in single-song mode; otherwise it is the device's per-playlist maximum, or 99
    /// when no device is connected.
    /// </summary>
    private int EffectiveTrackLimit => IsSingleSongMode ? 1 : Device?.Config.MaxTracksPerPlaylist ?? 99;

    /// <summary>
    /// Marks the conversion as a running operation so scanning, editing and sync commands stay
    /// disabled and CancelSyncCommand can cancel it. Exceptions reach the caller's catch, and the
    /// finally block always clears the flag and the token.
    /// </summary>
    private async Task<IReadOnlyList<TrackItem>> PrepareTracksAsync(IReadOnlyList<string> paths)
    {
        _syncCts = new CancellationTokenSource();
        IsSyncing = true;
        ProgressPercent = 0;
        SpeedText = "--";
        RemainingText = "--:--";
        try
        {
            var progress = new Progress<AudioConversionProgress>(p =>
            {
                Status = p.Message;
                CurrentFile = p.CurrentFile;
                ProgressPercent = p.Percent;
                SpeedText = p.CompletedFiles < p.TotalFiles ? "转换中" : "--";
            });
            var converted = await _converter.ConvertFilesAsync(paths, progress, _syncCts.Token);
            return _importer.CreateTracks(converted);
        }
        finally
        {
            IsSyncing = false;
            _syncCts.Dispose();
            _syncCts = null;
        }
    }

    /// <summary>
    /// The timer is stopped first so no scan starts during shutdown; any running operation is then
    /// cancelled through its token.
    /// </summary>
    public void Dispose()
    {
        _deviceTimer.Stop();
        StopPreview();
        _player.Close();
        _syncCts?.Cancel();
        _syncCts?.Dispose();
    }
}
