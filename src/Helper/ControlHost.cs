/*
 * Hosts a native child window in WPF. The constructor creates a visible "static" class child
 * window of the given parent at 0,0 with the requested size. HwndHost then adopts that
 * already-created handle in BuildWindowCore and destroys it in DestroyWindowCore.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Disc2Device.Helper
{
    public class ControlHost : HwndHost
    {
        internal const int WS_CHILD = 0x40000000;	// attributes field
        internal const int WS_VISIBLE = 0x10000000;
        internal const int HOST_ID = 0x00000002;
        internal const int WS_CLIPCHILDREN = 0x2000000;

        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowEx(
               int dwExStyle,
               string lpszClassName,
               string lpszWindowName,
               int style,
               int x, int y,
               int width, int height,
               IntPtr hwndParent,
               IntPtr hMenu,
               IntPtr hInst,
               [MarshalAs(UnmanagedType.AsAny)] object pvParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", CharSet = CharSet.Unicode)]
        internal static extern bool DestroyWindow(IntPtr hwnd);

        public IntPtr Win32Handle { get; private set; }

        public ControlHost(int height, int width, IntPtr parentHwnd)
        {
            ParentHwnd = parentHwnd;
            // The constructor takes height before width, but CreateWindowEx takes width before
            // height, so the two are swapped here on purpose.
            Win32Handle = CreateWindowEx(0, "static", "fff", WS_VISIBLE | WS_CHILD | WS_CLIPCHILDREN, 0, 0, width, height, parentHwnd, IntPtr.Zero, IntPtr.Zero, 0);
        }

        private IntPtr ParentHwnd { get; set; }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // No window is created here; the handle made in the constructor is returned and the
            // hwndParent argument is not used.
            return new HandleRef(this, Win32Handle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }
    }
}
