/*
 * Hosts the application's main window. The constructor builds the view model and volume detector.
 * The Loaded handler restores saved bounds, styles the window, starts controller setup on a
 * background task and hooks the window procedure. WndProc receives device-change, session-end and
 * AutoPlay messages: it gives volume changes to the detector first and copies device-arrival data
 * for the view model. The detector's events let the window react when a source volume arrives or
 * leaves. OnClosing undoes the registrations, saves the bounds and disposes the view model, and
 * size changes reshape the window region unless it is maximized.
 */
using Disc2Device.Controls;
using Disc2Device.Dialogs;
using Disc2Device.Helper;
using Ellemex.Framework.UXLibrary.Dialogs;
using Ellemex.Framework.Wpf.UI;
using Elnolin.ShadowWindow;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;

namespace Disc2Device
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private fields

        /// <summary>
        /// Created in the Loaded handler only on Vista or later with desktop composition on, so it
        /// stays null otherwise and HideWindow checks for that.
        /// </summary>
        private Elnolin.ShadowWindow.ShadowWindow shadowWindow;
        private VolumeDetector _volumeDetector = null;
        /// <summary>
        /// Stays null when startup is not allowed, and OnClosing sets it back to null after
        /// disposing it.
        /// </summary>
        private Disc2DeviceVM _disc2DeviceVM = null;

        #endregion Private fields

        #region Public fields

        public const string ApplicationName = "Fabrikam Disc to Device";

        #endregion Public fields

        #region Constants

        private const int WM_QUERYENDSESSION = 0x0011;

        #endregion
        #region Dll imports

        [DllImport("kernel32.dll")]
        static extern void CopyMemory(IntPtr dest, IntPtr source, UInt32 length);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient,
            IntPtr NotificationFilter, UInt32 Flags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int UnregisterDeviceNotification(IntPtr Handle);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern UInt32 RegisterWindowMessage(string lpString);

        #endregion dll imports

        #region Constants

        private const Int32 WM_DEVICECHANGE = 537;
        private const Int32 DBT_DEVICEARRIVAL = 32768;
        private const Int32 DBT_DEVICEREMOVECOMPLETE = 32772;

        private const Int32 DBT_DEVTYP_VOLUME = 2;
        private const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;

        private const Int16 DBTF_MEDIA = 0x01;
        private const Int16 DBTF_NET = 0x02;
        private const UInt32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const UInt32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        private const UInt32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        #endregion Constants

        #region Private fields

        /// <summary>
        /// Zero until the Loaded handler registers for device notifications; OnClosing passes it
        /// back for unregistering.
        /// </summary>
        private IntPtr _devNotifyHandle;
        /// <summary>
        /// Identifier of the registered AutoPlay query message; zero means not registered yet, so
        /// WndProc registers it on the first message it sees.
        /// </summary>
        private UInt32 _queryCancelAutoPlay;

        #endregion Private fields

        #region Properties

        public Disc2DeviceVM Disc2DeviceVM { get { return _disc2DeviceVM; } }
        #endregion Properties

        #region Events

        /// <summary>
        /// Static, so listeners can subscribe before the window exists; raised at idle priority
        /// after each Loaded, with the window as sender.
        /// </summary>
        public static event EventHandler LoadingCompleted;

        #endregion Events

        #region Ctor

        public MainWindow()
        {
            // When startup is refused, the constructor returns before any field, view model or
            // XAML content is created, and no Loaded or SizeChanged handler is attached.
            if (!App.Current.IsStartupAllowed) return;

            _devNotifyHandle = IntPtr.Zero;
            _queryCancelAutoPlay = 0;
            
            _volumeDetector = new VolumeDetector();
            _disc2DeviceVM = new Disc2DeviceVM();
            // The view model is built and initialized before the analytics helper receives it and
            // before InitializeComponent runs.
            _disc2DeviceVM.Initialize();

            GAnalyticsHelper.Instance.LoadDisc2DeviceVM(this, _disc2DeviceVM);
            GAnalyticsHelper.Instance.StartGATrack(ApplicationName, Assembly.GetExecutingAssembly().GetName().Version.ToString());
            GAnalyticsHelper.Instance.SendCustomDataProductType();

            InitializeComponent();

            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            SizeChanged += new SizeChangedEventHandler(self_SizeChanged);
        }

        #endregion

        /// <summary>
        /// Minimizes and hides both this window and its shadow window and removes the taskbar
        /// button, so no part of the window stays visible.
        /// </summary>
        public void HideWindow()
        {
            WindowState = WindowState.Minimized;

            if (shadowWindow != null)
                shadowWindow.Visibility = Visibility.Hidden;

            Visibility = Visibility.Hidden;
            ShowInTaskbar = false;
        }

        #region Private methods

        private void Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing is the default; only a dirty view model whose user answers anything but Yes
            // keeps the window open.
            bool closeWindow = true;

            if (_disc2DeviceVM != null && _disc2DeviceVM.IsDirty)
            {
                var changesLostDialog = new ChangesLostWindow();
                changesLostDialog.Owner = this;
                changesLostDialog.ShowDialog();

                // Any result other than Yes marks the command handled and leaves the application
                // running.
                if (changesLostDialog.DialogResultPredefined != PredefinedButtonId.YesButton)
                {
                    e.Handled = true;
                    closeWindow = false;
                }
            }
            
            if (closeWindow)
            {
                e.Handled = true;
                // Shuts down the whole application rather than closing only this window.
                App.Current.Shutdown();
            }
        }

        private void Minimize_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // For the window itself GetWindow returns this window; if it is null, the method
            // returns without marking the command handled.
            var window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }
            window.WindowState = WindowState.Minimized;
            e.Handled = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Device notifications are unregistered first, so no further WM_DEVICECHANGE traffic
            // is requested while the view model is torn down.
            UnregisterDeviceNotification(_devNotifyHandle);
                        
            if (_volumeDetector != null)
            {
                // Removing a new delegate instance works because delegates compare equal by target
                // and method, so these lines undo the subscriptions made in the Loaded handler.
                _volumeDetector.VolumeRemoved -= new VolumeDetectorEventHandler(_volumeDetector_VolumeRemoved);
                _volumeDetector.VolumeArrived -= new VolumeDetectorEventHandler(_volumeDetector_VolumeArrived);
            }

            if (_disc2DeviceVM != null)
            {
                // The current bounds are copied into the settings before the view model is
                // disposed; the Loaded handler applies these fields when the settings report
                // IsLoaded.
                _disc2DeviceVM.Settings.MainWindowSettings.MainWindowWidth = Disc2DeviceMainWindow.Width;
                _disc2DeviceVM.Settings.MainWindowSettings.MainWindowHeight = Disc2DeviceMainWindow.Height;
                _disc2DeviceVM.Settings.MainWindowSettings.MainWindowLeft = Disc2DeviceMainWindow.Left;
                _disc2DeviceVM.Settings.MainWindowSettings.MainWindowTop = Disc2DeviceMainWindow.Top;

                _disc2DeviceVM.Dispose();

                // Clearing the data context detaches the special control's bindings from the
                // disposed view model.
                specialControl.DataContext = null;
            }

            _disc2DeviceVM = null;

            base.OnClosing(e);
        }


        /// <summary>
        /// True only on an NT platform with a major version below 6; for example, version 5.1 gives
        /// true and 6.0 gives false.
        /// </summary>
        public static bool IsBelowVista()
        {
            return (Environment.OSVersion.Platform == PlatformID.Win32NT) && (Environment.OSVersion.Version.Major < 6);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Saved bounds are applied only when the settings report they were loaded; otherwise
            // the sizes from the XAML stay.
            if (_disc2DeviceVM.Settings.MainWindowSettings.IsLoaded)
            {
                Disc2DeviceMainWindow.Width = _disc2DeviceVM.Settings.MainWindowSettings.MainWindowWidth;
                Disc2DeviceMainWindow.Height = _disc2DeviceVM.Settings.MainWindowSettings.MainWindowHeight;
                Disc2DeviceMainWindow.Left = _disc2DeviceVM.Settings.MainWindowSettings.MainWindowLeft;
                Disc2DeviceMainWindow.Top = _disc2DeviceVM.Settings.MainWindowSettings.MainWindowTop;
            }
            
            SetWindowStyleAndRendering();

            if (IsBelowVista())
            {
                // On these systems the AllowsTransparency coercion keeps the requested value only
                // where WindowHelper.GetAllowsTransparencyOnXP allows it and forces false
                // otherwise, and a visible border with one-unit side margins takes the place of a
                // shadow window.
                DependencyPropertyDescriptor.FromProperty(AllowsTransparencyProperty, typeof(Window)).
                    DesignerCoerceValueCallback = (obj, args) => WindowHelper.GetAllowsTransparencyOnXP(obj) ? args : false;
                applicationBorder.Visibility = Visibility.Visible;
                mainContent.Margin = new Thickness(1.0, 0.0, 1.0, 0.0);
            }
            else
            {
                // A separate shadow window is shown next to this one only when desktop composition
                // is on.
                if (DwmHelper.IsCompositionEnabled)
                {
                    shadowWindow = new Elnolin.ShadowWindow.ShadowWindow();
                    shadowWindow.Show(this);
                }
            }

            // Controller setup runs off the UI thread. On failure a shutdown is queued with
            // BeginInvoke, yet the data context is still set afterwards through the blocking
            // Invoke.
            Task.Factory.StartNew(() =>
            {
                if (!_disc2DeviceVM.InitController())
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Application.Current.Shutdown(0);
                        }));
                }

                Dispatcher.Invoke(new Action(() =>
                    {
                        specialControl.DataContext = _disc2DeviceVM;
                    }));
            });

            // The window's HwndSource is available by Loaded; its rendering is switched to
            // software only, and its target is passed to the view model.
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            HwndTarget hwndTarget = hwndSource.CompositionTarget;
            hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            _disc2DeviceVM.hwndTarget = hwndTarget;

            _volumeDetector.VolumeRemoved += new VolumeDetectorEventHandler(_volumeDetector_VolumeRemoved);
            _volumeDetector.VolumeArrived += new VolumeDetectorEventHandler(_volumeDetector_VolumeArrived);

            IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;

            try
            {
                // The filter requests notifications for every device interface class. The
                // unmanaged buffer it is marshalled into is freed in finally whether registration
                // succeeded or threw, and a failure leaves the handle at zero.
                int size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE));
                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);

                Marshal.StructureToPtr(new DEV_BROADCAST_DEVICEINTERFACE(DBT_DEVTYP_DEVICEINTERFACE),
                    devBroadcastDeviceInterfaceBuffer, false);

                _devNotifyHandle = RegisterDeviceNotification(hwndSource.Handle, devBroadcastDeviceInterfaceBuffer,
                    DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            }
            catch (Exception)
            {
            }
            finally
            {
                Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            }

            // The hook is added after the view model, detector and notification handle are in
            // place, since WndProc uses all of them.
            hwndSource.AddHook(WndProc);

            // SystemIdle priority delays the event until the dispatcher has worked through all
            // higher-priority work. The IsLoaded check skips it if the window was unloaded in the
            // meantime, and the handler is copied to a local so it cannot become null between the
            // check and the call.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() =>
            {
                if (IsLoaded)
                {
                    var handler = LoadingCompleted;
                    if (handler != null)
                        handler(this, e);
                }
            
            }));

            // In a trial, the shared idsAppName resource gets " Trial" appended, so an app name X
            // becomes "X Trial".
            if (LicenseHelper.IsTrailVersion())
            {
                var newTitle = (string)App.Current.Resources["idsAppName"];
                newTitle += @" Trial";
                App.Current.Resources["idsAppName"] = newTitle;
            }
        }

        private void _volumeDetector_VolumeArrived(object sender, VolumeDetectorEventArgs e)
        {
            // A new volume is offered as a source only while the wizard waits for a source.
            if (_disc2DeviceVM.CurrentStep == DiscToDeviceStep.WaitForSource)
            {
                _disc2DeviceVM.NotifySourceArrival();
            }
        }

        private void _volumeDetector_VolumeRemoved(object sender, VolumeDetectorEventArgs e)
        {
            // The application shuts down only when the removed volume's path equals the current
            // source directory while transcoding is still preparing; the removal of another
            // volume, or removal in any other state, is ignored.
            if (_disc2DeviceVM.SourceDir != null && _disc2DeviceVM.SourceDir == e.Path &&
                    _disc2DeviceVM.TranscodingState == TranscodingState.Preparing)
            {
                // Invoke runs the shutdown on the window's dispatcher thread and waits for it,
                // whichever thread raised the event.
                Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown(0);
                }));
            }
        }

        /// <summary>
        /// Setting handled stops WPF from processing the message further, and the returned value
        /// becomes the message's result.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // RegisterWindowMessage returns the same identifier for the same string every time and
            // zero on failure; after a failure, registration is tried again on the next message.
            if (_queryCancelAutoPlay == 0)
                _queryCancelAutoPlay = RegisterWindowMessage("QueryCancelAutoPlay");

            // Returning zero to WM_QUERYENDSESSION asks Windows not to end the session, so logoff
            // or shutdown is resisted only while transcoding runs; in every other state the result
            // 1 lets it proceed.
            if (msg == WM_QUERYENDSESSION)
            {
                var result = IntPtr.Zero;
                if (_disc2DeviceVM.TranscodingState != TranscodingState.Running)
                {
                    result = new IntPtr(1);
                }
                handled = true;
                return result;
            }
            else if (_disc2DeviceVM != null && msg == WM_DEVICECHANGE && lParam != IntPtr.Zero &&
                _volumeDetector.HandleMessage(msg, wParam, lParam))
            {
                // Reached when the detector's HandleMessage claimed this device change, so the
                // arrival handling below is skipped.
                handled = true;
                return IntPtr.Zero;
            }
            else
            {
                if (msg == WM_DEVICECHANGE && lParam != IntPtr.Zero)
                {
                    // Only DBT_DEVICEARRIVAL is acted on here; removals and other events the
                    // detector did not claim pass on unhandled.
                    switch (wParam.ToInt32())
                    {
                        case DBT_DEVICEARRIVAL:
                            {
                                try
                                {
                                    // The fixed header gives the full size of the variable-length
                                    // structure behind lParam; for example, a dbch_size of 32
                                    // copies 32 bytes into a CoTaskMem buffer that is passed to
                                    // the view model. An ArgumentException is swallowed, and the
                                    // message is marked handled either way.
                                    DEV_BROADCAST_HEADER header =
                                        (DEV_BROADCAST_HEADER)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HEADER));
                                    IntPtr buffer = Marshal.AllocCoTaskMem((int)header.dbch_size);
                                    CopyMemory(buffer, lParam, header.dbch_size);

                                    _disc2DeviceVM.NotifyDeviceArrival(buffer);
                                }
                                catch (ArgumentException)
                                {
                                }
                                handled = true;
                                break;
                            }
                    }
                }
                else if (msg == _queryCancelAutoPlay)
                {
                    // Returning 1 to the registered AutoPlay query message tells the shell to
                    // cancel AutoPlay.
                    handled = true;
                    return new IntPtr(1);
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Explicit offsets place the class GUID after the three 4-byte header fields, at 12, and
        /// the name after the 16-byte GUID, at 12 + 16 = 28.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            [FieldOffset(0)]
            public Int32 dbch_size;
            [FieldOffset(4)]
            public Int32 dbch_devicetype;
            [FieldOffset(8)]
            public Int32 dbch_reserved;
            [FieldOffset(12)]
            public Guid dbcc_classguid;
            [FieldOffset(28)]
            public char dbcc_name;

            public DEV_BROADCAST_DEVICEINTERFACE(Int32 deviceType)
            {
                // The size field is filled from the marshalled size so the system reads the
                // structure's real length; the class GUID is left empty because registration uses
                // the all-interface-classes flag.
                dbch_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE));
                dbch_devicetype = deviceType;
                dbch_reserved = 0;
                dbcc_classguid = Guid.Empty;
                dbcc_name = (char)0;
            }
        }

        /// <summary>
        /// Same three 4-byte header fields, followed by the unit mask at 12 and the flags at 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DEV_BROADCAST_VOLUME
        {
            [FieldOffset(0)]
            public Int32 dbcv_size;
            [FieldOffset(4)]
            public Int32 dbcv_devicetype;
            [FieldOffset(8)]
            public Int32 dbcv_reserved;
            [FieldOffset(12)]
            public Int32 dbcv_unitmask;
            [FieldOffset(16)]
            public Int16 dbcv_flags;

            public DEV_BROADCAST_VOLUME(Int32 deviceType)
            {
                dbcv_size = Marshal.SizeOf(typeof(DEV_BROADCAST_VOLUME));
                dbcv_devicetype = deviceType;
                dbcv_reserved = 0;
                dbcv_unitmask = 0;
                dbcv_flags = 0;
            }
        }

        /// <summary>
        /// Pack = 1 with three 32-bit fields gives a 12-byte header, enough to read the size and
        /// type at the start of the broadcast data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DEV_BROADCAST_HEADER
        {
            public UInt32 dbch_size;
            public UInt32 dbch_devicetype;
            public UInt32 dbch_reserved;
        }

        private void SetWindowStyleAndRendering()
        {
            HwndSource hwndSource = (HwndSource)PresentationSource.FromDependencyObject(this);
            if (hwndSource == null)
            {
                return;
            }
            // The existing style bits are read and only the minimize-box bit is ORed in, so all
            // other styles are kept; without an HwndSource nothing changes.
            int windowStyle = NativeMethods.GetWindowLong(hwndSource.Handle, NativeMethods.GWL_STYLE);
            windowStyle |= (int)NativeMethods.WindowStyles.WS_MINIMIZEBOX;
            NativeMethods.SetWindowLong(hwndSource.Handle, NativeMethods.GWL_STYLE, windowStyle);
        }

        private void self_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;

            //!!! important correction from device-independent units (1/96 inch.)
            //to pixels.
            int width = NativeMethods.ConvertDIUToPixel(e.NewSize.Width);
            int height = NativeMethods.ConvertDIUToPixel(e.NewSize.Height);

            // For 400 by 300 pixels, the rounded region spans 0,0 to 401,301 with 23-pixel corner
            // ellipses, and the rectangle from 380,280 to 400,300 is ORed in so the bottom-right
            // corner stays square.
            if (WindowState != WindowState.Maximized)
            {
                // for maximizing code below doesn't work well due to
                // toparmost window sides are off-screen.

                IntPtr hDropShadowRgn = NativeMethods.CreateRoundRectRgn(0, 0, width + 1,
                    height + 1, 23, 23);

                //we have sharp corner at the bottom right. So cut it.
                IntPtr hSharpRgn = NativeMethods.CreateRectRgn(width - 20, height - 20, width, height);

                NativeMethods.CombineRgn(
                    hDropShadowRgn, hDropShadowRgn, hSharpRgn,
                    NativeMethods.CombineRgnStyles.RGN_OR
                    );

                // CombineRgn wrote the union into the rounded region, so the helper rectangle is
                // no longer needed.
                NativeMethods.DeleteObject(hSharpRgn);

                // Once set, the region belongs to the system; it is deleted here only when it was
                // not set.
                if (NativeMethods.SetWindowRgn(hWnd, hDropShadowRgn, 1) == 0)
                    NativeMethods.DeleteObject(hDropShadowRgn);
            }
            else
            {
                // A zero region handle removes the clipping, so the maximized window is shown in
                // full.
                NativeMethods.SetWindowRgn(hWnd, IntPtr.Zero, 1);
            }
        }

        #endregion Private methods

        #region Mouse handling

        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            // DragMove returns only after the mouse button is released, so the position stored
            // next is where the drag ended.
            window.DragMove();
            _disc2DeviceVM.Settings.MainWindowSettings.MainWindowLeft = Disc2DeviceMainWindow.Left;
            _disc2DeviceVM.Settings.MainWindowSettings.MainWindowTop = Disc2DeviceMainWindow.Top;
            e.Handled = true;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The about box is modal and owned by the application's main window, so this handler
            // returns only after the box closes.
            Window box = new AboutBox();
            box.Owner = App.Current.MainWindow;
            box.ShowDialog();
            e.Handled = true;
        }        
        #endregion Mouse handling

        #region Special mode

        public bool SpecialMode
        {
            get
            {
                // False when the property is absent; otherwise the stored value is cast to bool.
                return Application.Current.Properties.Contains("SpecialMode") && ((bool)Application.Current.Properties["SpecialMode"]);
            }
        }

        private void specialButton_Click(object sender, RoutedEventArgs e)
        {
            // The button hides when clicked, and specialControl_OnWantHide makes it visible again.
            specialButton.Visibility = Visibility.Hidden;
        }

        private void specialControl_OnWantHide(object sender, RoutedEventArgs e)
        {
            specialButton.Visibility = Visibility.Visible;
        }
        #endregion
    }
}
