/*
 * Keeps a separate overlay window over this grid's area on screen. When loaded inside a MainWindow
 * with an Overlay assigned, it makes the host the overlay's owner, places the overlay and shows
 * it. It then places the overlay again on every host move or resize. On unload it unsubscribes
 * from the host and closes and drops the overlay, so an Overlay must be assigned again before the
 * next load. Placement is queued on the dispatcher, so it has to cope with the holder having
 * unloaded in the meantime.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Disc2Device.Helper;

namespace Disc2Device.Controls
{
    public class OverlayWindowHolder : Grid
    {
        public OverlayWindowHolder()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Loaded += OverlayWindowHolder_Loaded;
            Unloaded += OverlayWindowHolder_Unloaded;
        }

        private void InitDPI()
        {
            // A graphics context for the null window handle reports the screen DPI. The 96
            // defaults stay in place until this runs.
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiX = g.DpiX;
                dpiY = g.DpiY;
            }
        }

        public Window Overlay { get; set; }
        private Window _host;
        float dpiX = 96;
        float dpiY = 96;

        private void OverlayWindowHolder_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_host != null)
            {
                _host.LocationChanged -= Host_LocationChanged;
                _host.SizeChanged -= Host_SizeChanged;
                _host = null;
            }

            Overlay?.Close();
            Overlay = null;
        }

        private void OverlayWindowHolder_Loaded(object sender, RoutedEventArgs e)
        {
            InitDPI();
            // Only a MainWindow host is accepted. Any other window leaves _host null, and the
            // overlay is never shown.
            _host = Window.GetWindow(this) as MainWindow; 

            if (_host == null || Overlay == null)
            {
                return;
            }

            _host.LocationChanged += Host_LocationChanged;
            _host.SizeChanged += Host_SizeChanged;
            Overlay.Owner = _host;
            UpdateOverlayPosition();
            Overlay.Show();
        }

        private void Host_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOverlayPosition();
        }

        private void Host_LocationChanged(object sender, EventArgs e)
        {
            UpdateOverlayPosition();
        }

        public void UpdateOverlayPosition()
        {
            Dispatcher.BeginInvoke(new Action(() => {
                PresentationSource source = PresentationSource.FromVisual(this);
                // The holder may have unloaded, and let its overlay go, before this runs.
                if (source == null || Overlay == null)
                    return;
                Point screenOrigin = PointToScreen(new Point(0, 0));
                Rect bounds = new Rect();
                bounds.Height = ActualHeight * dpiY / 96;
                bounds.Width = ActualWidth * dpiX / 96;
                // At 144 DPI the factor dpi/96 is 1.5, so a holder 200 units wide gives a window
                // 300 pixels wide. The screen origin is already in device pixels: it is scaled by
                // TransformFromDevice (1/1.5) and then by 1.5, so it ends in pixels again.
                bounds.Y = screenOrigin.Y * source.CompositionTarget.TransformFromDevice.M22 * dpiY / 96;
                bounds.X = screenOrigin.X * source.CompositionTarget.TransformFromDevice.M11 * dpiX / 96;
                // SetWindowPos works in device pixels. The flags leave the z-order alone and don't
                // activate the overlay.
                NativeMethods.SetWindowPos(
                    ((HwndSource)PresentationSource.FromDependencyObject(Overlay)).Handle, 
                    IntPtr.Zero,
                    (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height,
                    NativeMethods.SWP.NOOWNERZORDER | NativeMethods.SWP.NOZORDER | NativeMethods.SWP.NOACTIVATE);

                Overlay.Visibility = Visibility.Visible;
            }), null);
        }
    }
}
