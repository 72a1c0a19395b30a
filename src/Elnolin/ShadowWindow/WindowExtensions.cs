/*
 * Adds window-handle helpers to any WPF DependencyObject: GetHandle finds the native handle
 * through its HwndSource, and ShowWindow passes a show command to that handle.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;


namespace Elnolin.ShadowWindow
{
    public static class WindowExtensions
    {
        private const int SW_SHOW = 5;

        public static void ShowWindow(this DependencyObject window, int cmdShow)
        {
            var hwnd = GetHandle(window);

            // A show command to a window that is already visible is skipped. Hide and other
            // commands are always passed on.
            if (cmdShow == SW_SHOW && Disc2Device.Helper.NativeMethods.IsWindowVisible(hwnd))
                return;

            Disc2Device.Helper.NativeMethods.ShowWindow(hwnd, cmdShow);
        }

        /// <summary>
        /// Returns IntPtr.Zero and logs a trace warning when the object has no HwndSource, for
        /// example before its window is created.
        /// </summary>
        public static IntPtr GetHandle(this DependencyObject window)
        {
            var hwndSource = PresentationSource.FromDependencyObject(window) as HwndSource;

            if (hwndSource != null)
            {
                return hwndSource.Handle;
            }

            Trace.TraceWarning("unable to get window handle");
            return IntPtr.Zero;
        }
    }
}
