/*
 * Turns clicks, dialogs and drag-and-drop on the main window into calls on the MainViewModel that
 * the constructor sets as DataContext; the view model does the importing, converting and settings
 * work. Most import handlers branch on IsSingleSongMode: in that mode a slot gets one audio or
 * video file, otherwise a whole folder. Playlist cards can be dragged onto each other to swap
 * them, or receive dropped files and folders. Track rows are reordered by dragging, using a press
 * position that a later mouse move compares against. When MUSIC_FRAME_SMOKE_TEST is "1", the
 * Loaded handler runs an unattended check instead of waiting for the user.
 */
using Microsoft.Win32;
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;
using MusicFrameAssistant.ViewModels;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MusicFrameAssistant;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pointer position from the last left-button press on a track, relative to the list. It is
    /// null when no drag is pending, and it is cleared once a drag starts, so one press starts at
    /// most one drag.
    /// </summary>
    private Point? _trackDragStart;

    /// <summary>
    /// The cast throws if DataContext is ever replaced by anything other than a MainViewModel.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        // Releases the view model when the window closes.
        Closed += (_, _) => ViewModel.Dispose();
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Does nothing during a normal launch; the smoke path runs only when the variable is exactly
    /// "1".
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (Environment.GetEnvironmentVariable("MUSIC_FRAME_SMOKE_TEST") != "1")
        {
            return;
        }

        // Waits 250 ms after Loaded before the checks begin.
        await Task.Delay(250);
        var conversionSource = Environment.GetEnvironmentVariable("MUSIC_FRAME_CONVERSION_SMOKE_SOURCE");
        // With a conversion source set, this converts that one file and writes the first result's
        // Mp3Path to the marker file if one is named. It then closes the window and skips the
        // dialog checks below.
        if (!string.IsNullOrWhiteSpace(conversionSource))
        {
            var conversion = new AudioConversionService();
            var converted = await conversion.ConvertFilesAsync(new[] { conversionSource });
            var marker = Environment.GetEnvironmentVariable("MUSIC_FRAME_CONVERSION_SMOKE_MARKER");
            if (!string.IsNullOrWhiteSpace(marker))
            {
                File.WriteAllText(marker, converted[0].Mp3Path);
            }

            Close();
            return;
        }

        // Otherwise it opens the settings and device windows with Show, which does not block,
        // exercises them, and closes them again.
        var settingsWindow = new SettingsWindow(ViewModel.GetSettingsCopy()) { Owner = this };
        settingsWindow.Show();
        settingsWindow.ExerciseForSmokeTest();
        settingsWindow.Close();

        var deviceWindow = new InfoWindow("设备信息", ViewModel.GetDeviceInfoText()) { Owner = this };
        deviceWindow.Show();
        // Forces a layout pass so the bound text is measured and rendered before the window
        // closes.
        deviceWindow.UpdateLayout();
        deviceWindow.Close();
    }

    private void ChooseDevice_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择音乐相框所在的磁盘根目录" };
        // ShowDialog returns a nullable bool, so a cancelled or dismissed dialog yields false or
        // null, and only true counts as a choice.
        if (dialog.ShowDialog(this) == true)
        {
            ViewModel.ConnectManually(dialog.FolderName);
        }
    }

    private void ImportHistory_Click(object sender, RoutedEventArgs e)
    {
        var window = new InfoWindow("导入记录", ViewModel.GetActivityText()) { Owner = this };
        window.ShowDialog();
    }

    private void DeviceInfo_Click(object sender, RoutedEventArgs e)
    {
        var window = new InfoWindow("设备信息", ViewModel.GetDeviceInfoText()) { Owner = this };
        window.ShowDialog();
    }

    private void Tutorial_Click(object sender, RoutedEventArgs e)
    {
        // When OpenTutorial reports failure, the user is told and the settings window opens so the
        // address can be corrected.
        if (!ViewModel.OpenTutorial())
        {
            MessageBox.Show("使用说明网址无效，请在设置中填写 http 或 https 网页地址。", "使用说明", MessageBoxButton.OK, MessageBoxImage.Information);
            OpenSettings();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings();
    }

    private void OpenSettings()
    {
        var window = new SettingsWindow(ViewModel.GetSettingsCopy()) { Owner = this };
        // Only a confirmed dialog that also produced a Result is applied; cancelling leaves the
        // view model's settings as they were.
        if (window.ShowDialog() == true && window.Result is not null)
        {
            ViewModel.ApplySettings(window.Result);
        }
    }

    private void EditionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes whose value is not a string, such as a null SelectedValue.
        if (DataContext is MainViewModel viewModel && sender is ComboBox combo && combo.SelectedValue is string edition)
        {
            viewModel.SetEditionCommand.Execute(edition);
        }
    }

    private void GridCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel && sender is ComboBox combo && combo.SelectedValue is int grid)
        {
            viewModel.SetGridCommand.Execute(grid);
        }
    }

    private async void ImportToFirstEmpty_Click(object sender, RoutedEventArgs e)
    {
        // Picks the first empty slot and falls back to the selected playlist. If there is no empty
        // slot and nothing is selected, nothing happens.
        var slot = ViewModel.Playlists.FirstOrDefault(x => x.IsEmpty) ?? ViewModel.SelectedPlaylist;
        if (slot is not null)
        {
            await ChooseAndImportAsync(slot);
        }
    }

    private async void ReplaceFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedPlaylist is not null)
        {
            await ChooseAndImportAsync(ViewModel.SelectedPlaylist);
        }
    }

    private async void AddSongs_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedPlaylist is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "选择本地音频或视频（将提取音轨并转为 MP3）",
            Filter = "支持的音频和视频|*.mp3;*.wav;*.flac;*.ape;*.m4a;*.aac;*.wma;*.ogg;*.opus;*.aif;*.aiff;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|MP3 音频 (*.mp3)|*.mp3|所有文件 (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            // In single-song mode only the first chosen file is used and any other selections are
            // dropped.
            if (ViewModel.IsSingleSongMode)
            {
                await ViewModel.SetSingleTrackAsync(ViewModel.SelectedPlaylist, dialog.FileNames[0]);
                return;
            }

            await ViewModel.AddFilesAsync(ViewModel.SelectedPlaylist, dialog.FileNames);
        }
    }

    private async void ImportMultiple_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsSingleSongMode)
        {
            var fileDialog = new OpenFileDialog
            {
                Title = "按文件名顺序选择音频或视频（视频只提取音轨）",
                Filter = "支持的音频和视频|*.mp3;*.wav;*.flac;*.ape;*.m4a;*.aac;*.wma;*.ogg;*.opus;*.aif;*.aiff;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|MP3 音频 (*.mp3)|*.mp3|所有文件 (*.*)|*.*",
                Multiselect = true
            };
            if (fileDialog.ShowDialog(this) != true)
            {
                return;
            }

            // Pairs files with empty slots in playlist order and awaits each import in turn. For
            // example, 5 files and 3 empty slots send the first three files to those slots and
            // ignore the last two. With no empty slots, nothing is imported.
            var singleTargets = ViewModel.Playlists.Where(x => x.IsEmpty).ToList();
            foreach (var (filePath, index) in fileDialog.FileNames.Take(singleTargets.Count).Select((path, i) => (path, i)))
            {
                await ViewModel.SetSingleTrackAsync(singleTargets[index], filePath);
            }

            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择多个歌曲文件夹",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Same pairing for folders: the Nth chosen folder goes into the Nth empty slot, and
        // surplus folders are ignored.
        var targets = ViewModel.Playlists.Where(x => x.IsEmpty).ToList();
        foreach (var (folder, index) in dialog.FolderNames.Take(targets.Count).Select((path, i) => (path, i)))
        {
            await ViewModel.ImportFolderAsync(targets[index], folder);
        }
    }

    private async void ReplaceStartupAudio_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择新的开机音乐（可从本地视频提取音轨）",
            Filter = "支持的音频和视频|*.mp3;*.wav;*.flac;*.ape;*.m4a;*.aac;*.wma;*.ogg;*.opus;*.aif;*.aiff;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|MP3 音频 (*.mp3)|*.mp3|所有文件 (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            await ViewModel.ReplaceStartupAudioAsync(dialog.FileName);
        }
    }

    private async Task ChooseAndImportAsync(PlaylistSlot slot)
    {
        // The mode decides whether the slot receives a single file or a folder's contents.
        if (ViewModel.IsSingleSongMode)
        {
            var fileDialog = new OpenFileDialog
            {
                Title = "为宫格 " + slot.FolderName + " 选择一首歌曲",
                Filter = "支持的音频和视频|*.mp3;*.wav;*.flac;*.ape;*.m4a;*.aac;*.wma;*.ogg;*.opus;*.aif;*.aiff;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.flv;*.mpg;*.mpeg;*.ts;*.3gp|MP3 音频 (*.mp3)|*.mp3|所有文件 (*.*)|*.*"
            };
            if (fileDialog.ShowDialog(this) == true)
            {
                await ViewModel.SetSingleTrackAsync(slot, fileDialog.FileName);
            }

            return;
        }

        var dialog = new OpenFolderDialog { Title = "为 " + slot.FolderName + " 选择歌曲文件夹" };
        if (dialog.ShowDialog(this) == true)
        {
            await ViewModel.ImportFolderAsync(slot, dialog.FolderName);
        }
    }

    private void PlaylistCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PlaylistSlot slot })
        {
            ViewModel.SelectPlaylistCommand.Execute(slot);
        }
    }

    /// <summary>
    /// Starts a move drag of the whole card as soon as the mouse moves with the left button down,
    /// with no distance threshold. DoDragDrop blocks until the drop completes or is cancelled.
    /// </summary>
    private void PlaylistCard_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && sender is FrameworkElement { DataContext: PlaylistSlot slot })
        {
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(PlaylistSlot), slot), DragDropEffects.Move);
        }
    }

    private async void PlaylistCard_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PlaylistSlot target })
        {
            return;
        }

        // Card-to-card drags are checked before file drops, so dragging one playlist onto another
        // swaps them.
        if (e.Data.GetDataPresent(typeof(PlaylistSlot)) &&
            e.Data.GetData(typeof(PlaylistSlot)) is PlaylistSlot source)
        {
            ViewModel.SwapPlaylists(source, target);
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            if (ViewModel.IsSingleSongMode)
            {
                // Takes the first dropped path that exists as a file and has a supported format;
                // folders and unsupported files are skipped.
                var filePath = paths.FirstOrDefault(path => File.Exists(path) && AudioConversionService.IsSupported(path));
                if (filePath is not null)
                {
                    await ViewModel.SetSingleTrackAsync(target, filePath);
                }
            }
            else
            {
                // Takes the first dropped path that is a directory; loose files are ignored in
                // folder mode.
                var folder = paths.FirstOrDefault(Directory.Exists);
                if (folder is not null)
                {
                    await ViewModel.ImportFolderAsync(target, folder);
                }
            }

            // Any file drop is marked handled, even when no usable path was found.
            e.Handled = true;
        }
    }

    private void Track_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _trackDragStart = e.GetPosition((IInputElement)sender);
    }

    private void Track_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // A press that lands on a button inside a track row never starts a drag, so the button's
        // click still works.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        if (_trackDragStart is not { } start)
        {
            return;
        }

        var current = e.GetPosition((IInputElement)sender);
        // The pointer must move at least the system drag distance on one axis. For example, with a
        // 4-pixel minimum, a 3-pixel horizontal and 2-pixel vertical move keeps waiting.
        if (Math.Abs(current.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Clearing the start point first means later mouse moves cannot start a second drag until
        // a new button press.
        _trackDragStart = null;

        // Walks up from the element under the pointer to its list row to find the dragged track.
        var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is TrackItem track)
        {
            DragDrop.DoDragDrop(item, new DataObject(typeof(TrackItem), track), DragDropEffects.Move);
        }
    }

    private void Track_Drop(object sender, DragEventArgs e)
    {
        // Drops that carry no TrackItem, such as files, are left to other handlers.
        if (e.Data.GetData(typeof(TrackItem)) is not TrackItem source)
        {
            return;
        }

        // The target row is found from the element under the pointer. A drop on empty list space
        // finds no row and moves nothing, but it is still marked handled.
        var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is TrackItem target)
        {
            ViewModel.MoveTrack(source, target);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Returns current itself when it is already a T; otherwise it climbs visual parents until a T
    /// is found, or returns null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null and not T) current = VisualTreeHelper.GetParent(current);
        return current as T;
    }
}
