/*
 * Draws a shadow behind another window by keeping a separate borderless window a fixed margin
 * larger than the target, directly below it in Z order. Show(target) must be called first. Once
 * loaded, the shadow subscribes to the target's move, resize, state, activation and closing events
 * and positions itself right away. The shadow closes when the target closes. It is marked as a
 * tool window so it stays out of the taskbar and the Alt+Tab list.
 */
using Disc2Device.Helper;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;


namespace Elnolin.ShadowWindow
{
    public partial class ShadowWindow : Window
    {
        #region Fields

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_NOOWNERZORDER = 0x0200;
        private const uint GW_HWNDNEXT = 2;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// The window being shadowed. It is set only by Show(Window).
        /// </summary>
        private Window targetWindow;

        #endregion Fields

        #region Constructors

        public ShadowWindow()
        {                        

            // The margin by which the shadow extends past the target on each side, in
            // device-independent units: left, top, right, bottom. The right and bottom margins are
            // larger than the left and top.
            ShadowThickness = new Thickness(9, 9, 11, 11);
            Loaded += self_Loaded;            
            this.InitializeComponent();            
        }

        #endregion Constructors

        #region Properties

        public Thickness ShadowThickness
        {
           get ;
           set ;
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Hides Window.Show so the shadow cannot be shown before a target is set.
        /// </summary>
        public new void Show()
        {
            if (targetWindow == null)
            {
                throw new InvalidOperationException("Please call Show with parameter (Window target).");
            }
            base.Show();
        }

        public void Show(Window target)
        {
            targetWindow = target;

            base.Show();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
          
        }

        /// <summary>
        /// When the shadow itself is activated, for example by a click, it hands activation to the
        /// target and then puts itself back under it.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            if (targetWindow != null)
            {
                targetWindow.Activate();
            }
            CorrectZOrder();
        }

        #endregion Methods

        #region event-handlers

        private void self_Loaded(object sender, RoutedEventArgs e)
        {
                IntPtr hwnd = this.GetHandle();
                int wl = Disc2Device.Helper.NativeMethods.GetWindowLong(hwnd, GWL_EXSTYLE);
                // Adds WS_EX_TOOLWINDOW to the existing extended style bits so this window gets no
                // taskbar button.
                Disc2Device.Helper.NativeMethods.SetWindowLong(hwnd, GWL_EXSTYLE, wl | WS_EX_TOOLWINDOW);

                targetWindow.LocationChanged += target_LocationChanged;
                targetWindow.SizeChanged += new SizeChangedEventHandler(target_SizeChanged);
                targetWindow.Closing += new System.ComponentModel.CancelEventHandler(targetWindow_Closing);
                targetWindow.StateChanged += new EventHandler(targetWindow_StateChanged);
                targetWindow.Activated += new EventHandler(targetWindow_Activated);

                // assure we are at the correct position right at startup   
                target_LocationChanged(null, null);
                target_SizeChanged(null, null);               

                LayoutRoot.Visibility= System.Windows.Visibility.Visible;                           
        }

        private void self_Unloaded()
        {
            if (targetWindow != null)
            {
                targetWindow.LocationChanged -= target_LocationChanged;
                targetWindow.SizeChanged -= new SizeChangedEventHandler(target_SizeChanged);
                targetWindow.Closing -= new System.ComponentModel.CancelEventHandler(targetWindow_Closing);
                targetWindow.StateChanged -= new EventHandler(targetWindow_StateChanged);
                targetWindow.Activated -= new EventHandler(targetWindow_Activated);

            }
        }

        /// <summary>
        /// GetWindowRect returns the target's position in pixels. It is converted to
        /// device-independent units and offset by the margin. For example, a target at 100,100 puts
        /// the shadow at 91,91.
        /// </summary>
        private void target_LocationChanged(object sender, EventArgs e)
        {
            NativeMethods.RECT rect;
            NativeMethods.GetWindowRect(new WindowInteropHelper(targetWindow).Handle, out rect);
            var x = NativeMethods.ConvertPixelToDIU(rect.Left);
            var y = NativeMethods.ConvertPixelToDIU(rect.Top);
            Left = x - ShadowThickness.Left;
            Top = y - ShadowThickness.Top;
        }

        /// <summary>
        /// The shadow is the target's size plus both margins. An 800x600 target gives 820x620,
        /// converted to pixels and applied with SetWindowPos without moving, reordering or
        /// activating.
        /// </summary>
        private void target_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = targetWindow.ActualWidth + ShadowThickness.Left + ShadowThickness.Right;
            var height = targetWindow.ActualHeight + ShadowThickness.Top + ShadowThickness.Bottom;
            var pW = NativeMethods.ConvertDIUToPixel(width);
            var pH = NativeMethods.ConvertDIUToPixel(height);
            HwndSource hwndSource = PresentationSource.FromDependencyObject(this) as HwndSource;
            NativeMethods.SetWindowPos(hwndSource.Handle, IntPtr.Zero, 0, 0, pW, pH, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOOWNERZORDER);
        }

        /// <summary>
        /// Unhooks from the target before closing so no handler runs against a closed shadow.
        /// </summary>
        private void targetWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Closing -= targetWindow_Closing;
            self_Unloaded();
            Close();
        }

        private void targetWindow_StateChanged(object sender, EventArgs e)
        {
            switch (targetWindow.WindowState)
            {
                // A maximized target leaves no edge to shadow, so the shadow is hidden and made
                // transparent. Its state is kept Normal.
                case WindowState.Maximized:
                    this.ShowWindow(SW_HIDE);
                    Opacity = 0;
                    WindowState = WindowState.Normal;
                    break;

                case WindowState.Minimized:
                    WindowState = WindowState.Minimized;
                    Opacity = 0;

                    break;

                // When the target returns to normal, the shadow becomes opaque and is shown again.
                case WindowState.Normal:
                    WindowState = WindowState.Normal;
                    Opacity = 1;
                    this.ShowWindow(SW_SHOW);
                    break;

                default:
                    Trace.Fail("Unexpected window state");
                    break;
            }
        }

        /// <summary>
        /// GW_HWNDNEXT gives the window just below the target in Z order. If that is not the
        /// shadow, SetWindowPos with the target as the insert-after handle places the shadow
        /// immediately beneath it. Nothing happens before both windows have an HwndSource.
        /// </summary>
        public void CorrectZOrder()
        {
            if (targetWindow == null)
            {
                return;
            }

            HwndSource target = PresentationSource.FromDependencyObject(targetWindow) as HwndSource;
            HwndSource shadow = PresentationSource.FromDependencyObject(this) as HwndSource;

            if (target == null || shadow == null)
            {
                return;
            }

            IntPtr windowBelowTarget = Disc2Device.Helper.NativeMethods.GetWindow(target.Handle, GW_HWNDNEXT);

            if (windowBelowTarget != shadow.Handle)
            {
                // Target is not correctly above the shadow,
                // so move the shadow right below it
                Disc2Device.Helper.NativeMethods.SetWindowPos(
                    shadow.Handle, target.Handle, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE
                    );
            }
        }

        private void targetWindow_Activated(object sender, EventArgs e)
        {
            CorrectZOrder();
        }
        #endregion event-handlers
    }


}
