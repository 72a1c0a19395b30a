/*
 * Keeps at most one progress window in a static field. ShowProgressWindow creates it with the view
 * model as DataContext, shows it and hides every other application window. CloseProgressWindow
 * removes the shutdown block reason on Vista and later, clears the field and closes the window. A
 * close the user starts asks for confirmation, then either cancels transcoding or vetoes the
 * close. After loading, the window raises LoadingCompleted and records its native handle at idle
 * priority.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Disc2Device.Controls;
using Disc2Device.Helper;
using Ellemex.Framework.UXLibrary.Controls;
using System.ComponentModel;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : ToolWindow
    {
        #region Public static methods

        public static void ShowProgressWindow(Disc2DeviceVM vm)
        {
            // While a window exists, later calls do nothing: the view model is not replaced and
            // windows are not hidden again.
            if (m_instance == null)
            {
                m_instance = new ProgressWindow(vm);
                m_instance.Show();

                // Hide all other windows
                foreach (Window wnd in Application.Current.Windows)
                    if (wnd != m_instance)
                        wnd.Hide();
            }
        }

        public static void CloseProgressWindow()
        {
            if (m_instance != null)
            {
                // The shutdown block reason API exists only from Vista on, so older systems skip
                // this step.
                if (MainWindow.IsBelowVista() == false)
                {
                    // Invoke runs the call on the window's dispatcher thread and waits for it.
                    m_instance.Dispatcher.Invoke(new Action(delegate()
                    {
                        // The reason is removed from the application's main window, not from this
                        // one.
                        NativeMethods.ShutdownBlockReasonDestroy(((HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow)).Handle);
                    }));
                }

                // The instance is let go before the window closes, so its Closing handler asks no
                // cancel confirmation when the process ends by itself.
                ProgressWindow window = m_instance;
                m_instance = null;
                window.Close();
            }
        }

        /// <summary>
        /// Returns null when no progress window is open.
        /// </summary>
        public static ProgressWindow GetInstance()
        {
            return m_instance;
        }

        #endregion

        #region Public static events

        /// <summary>
        /// Static, so subscribers need no instance; it is raised with the loaded window as sender.
        /// </summary>
        public static event EventHandler LoadingCompleted;

        #endregion

        #region Public members

        /// <summary>
        /// Stays zero until the idle callback after Loaded has run.
        /// </summary>
        public IntPtr Handle { get; private set; }

        #endregion

        #region Private members

        static ProgressWindow m_instance = null;

        #endregion

        #region Ctor

        private ProgressWindow(Disc2DeviceVM vm)
        {
            InitializeComponent();
            this.DataContext = vm;
            this.Loaded += new RoutedEventHandler(ProgressWindow_Loaded);

            Closing += delegate(object sender, CancelEventArgs e)
            {
                // CloseProgressWindow has let this window go; the shutdown that closes it asks nothing.
                if (m_instance != this)
                    return;
                // Yes cancels transcoding and lets the window close; No sets e.Cancel so it stays
                // open.
                if (D2DMessageBox.ShowYesNo("idsErrCancelProcess", false, null))
                    vm.CancelTranscode();
                else
                    e.Cancel = true;
            };
        }

        void ProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // SystemIdle defers the work until the dispatcher has nothing else queued, after
            // layout and rendering.
            Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(delegate
            {
                // The window may have closed before the idle callback runs, and then nothing is
                // raised or recorded.
                if (IsLoaded == false)
                    return;

                if (LoadingCompleted != null)
                    LoadingCompleted(this, e);

                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                Handle = source.Handle;
            }));
        }

        /// <summary>
        /// Close goes through the Closing handler, so the Cancel button asks the same confirmation.
        /// </summary>
        void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
