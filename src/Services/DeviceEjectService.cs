// Windows only: the eject goes through kernel32's volume control codes. On any other system
// RequestEject answers Success = false.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MusicFrameAssistant.Models;

namespace MusicFrameAssistant.Services;

/// <summary>
/// Ejects a removable volume through a fixed chain of steps: open the raw volume, lock it, dismount
/// it, lift the removal protection, then eject. Each step runs only when the one before it
/// succeeded, and the first failure ends the chain with its reason.
/// </summary>
public sealed class DeviceEjectService
{
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;
    private const uint IoctlStorageMediaRemoval = 0x002D4804;
    private const uint IoctlStorageEjectMedia = 0x002D4808;

    /// <summary>
    /// Never throws: every failure comes back as Success = false with the reason.
    /// </summary>
    public DeviceEjectResult RequestEject(DeviceInfo device)
    {
        if (!OperatingSystem.IsWindows())
            return new DeviceEjectResult(false, "安全弹出仅支持 Windows。");
        try
        {
            // GetFullPath resolves a relative path first, so a drive path gives a root such as
            // "E:\"; a UNC root fails the colon check below.
            var root = Path.GetPathRoot(Path.GetFullPath(device.RootPath));
            if (root is null || root.Length < 2 || root[1] != ':')
                return new DeviceEjectResult(false, $"无法识别设备盘符：{device.RootPath}");

            // Only the drive letter is kept, forming the \\.\E: device path; shared read and write
            // let the open succeed while other handles exist, leaving the lock step to report a
            // busy volume.
            using var volume = CreateFile($@"\\.\{root[0]}:", GenericRead | GenericWrite, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (volume.IsInvalid)
                return Failed("无法打开设备");
            if (!TryLock(volume))
                return Failed("设备正被其他程序占用，无法锁定。请关闭正在使用相框文件的程序后重试");
            if (!Control(volume, FsctlDismountVolume, null))
                return Failed("无法卸载设备卷");
            // PREVENT_MEDIA_REMOVAL with PreventMediaRemoval = false allows the media to be removed.
            if (!Control(volume, IoctlStorageMediaRemoval, new byte[] { 0 }))
                return Failed("无法解除设备的移除保护");
            if (!Control(volume, IoctlStorageEjectMedia, null))
                return Failed("设备拒绝弹出");
            return new DeviceEjectResult(true, "设备已安全弹出，现在可以拔出相框。");
        }
        catch (Exception ex)
        {
            return new DeviceEjectResult(false, "安全弹出失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Must run straight after the failing call, before anything else can overwrite the last Win32
    /// error; SetLastError = true on the imports is what records it.
    /// </summary>
    private static DeviceEjectResult Failed(string reason) =>
        new(false, $"{reason}：{new Win32Exception(Marshal.GetLastWin32Error()).Message}");

    /// <summary>
    /// Ten attempts with half-second pauses give about five seconds before the eject is refused.
    /// </summary>
    private static bool TryLock(SafeFileHandle volume)
    {
        // Another program may hold a file open for a moment, so the lock is retried for a few
        // seconds before giving up.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (Control(volume, FsctlLockVolume, null)) return true;
            Thread.Sleep(500);
        }
        return false;
    }

    /// <summary>
    /// No output buffer is passed; input is either null with size 0 or the given bytes with their
    /// length.
    /// </summary>
    private static bool Control(SafeFileHandle volume, uint code, byte[]? input) =>
        DeviceIoControl(volume, code, input, input?.Length ?? 0, IntPtr.Zero, 0, out _, IntPtr.Zero);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[]? inBuffer, int inBufferSize,
        IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
}
