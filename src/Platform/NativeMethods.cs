/*
 * Declares the kernel32 and user32 calls used to read volumes, turn a file ID into a path, name
 * volumes and register the hotkey; each sets the last error, so a caller can read
 * Marshal.GetLastWin32Error after a failure.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FindWise.Platform;

/// <summary>
/// Win32 declarations for volume access, open-by-ID path lookup, volume names and the global
/// hotkey.
/// </summary>
internal static class NativeMethods
{
    public const uint FILE_SHARE_READ = 0x1u;
    public const uint FILE_SHARE_WRITE = 0x2u;
    public const uint OPEN_EXISTING = 3u;
    /// <summary>
    /// Needed to get a handle on a directory rather than a file.
    /// </summary>
    public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000u;

    /// <summary>
    /// Type 0 is FileIdType, the 64-bit FRN in FileId; _pad fills the rest of the 16-byte union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_ID_DESCRIPTOR
    {
        /// <summary>
        /// Must hold the struct size, 24 bytes here: 4 + 4 + 8 + 8.
        /// </summary>
        public uint dwSize;
        public int Type;
        public long FileId;
        public long _pad;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess,
        uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
        IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize,
        out uint lpBytesReturned, IntPtr lpOverlapped);

    /// <summary>
    /// Opens an item by its ID on the same volume as the hint handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeFileHandle OpenFileById(SafeFileHandle hVolumeHint,
        ref FILE_ID_DESCRIPTOR lpFileId, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwFlagsAndAttributes);

    /// <summary>
    /// Returns the path length; if the buffer is too small it returns the size needed instead, and
    /// 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFinalPathNameByHandle(SafeFileHandle hFile, StringBuilder lpszFilePath,
        uint cchFilePath, uint dwFlags);

    /// <summary>
    /// The mount point needs its trailing backslash, as in "C:\".
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint,
        StringBuilder lpszVolumeName, uint cchBufferLength);

    /// <summary>
    /// The id comes back in the wParam of the WM_HOTKEY message sent to hWnd.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
