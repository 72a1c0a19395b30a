using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Disc2Device
{
    /// <summary>
    /// Gets the shell icon of a drive.
    /// </summary>
    public static class ExtractIcon
    {
        private const uint SHGFI_ICON = 0x000000100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Gets the icon the shell shows for the drive (e.g. "E:\"), or null when there is none.
        /// </summary>
        public static Icon GetIcon(string drive)
        {
            SHFILEINFO info = new SHFILEINFO();
            IntPtr result = SHGetFileInfo(drive, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON);
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return null;
            }

            // The icon is copied so the shell's handle can be released at once.
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            DestroyIcon(info.hIcon);
            return icon;
        }
    }
}
