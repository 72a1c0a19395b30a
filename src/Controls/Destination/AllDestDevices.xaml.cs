/*
 * A WPF list control that shows destination devices and hands the chosen one to the Disc2DeviceVM
 * data context on Return or a left click, resetting SelectedRecentDeviceIndex to -1. A left press
 * on a D2DTarget2 entry of type Recode instead launches an external recoding application. That
 * path rejects audio CD and None sources, finds a licensed install path by trying three
 * application IDs in turn, and records analytics events. It then writes a temporary XML launch
 * file, starts the application with that file's path, and shuts this app down once pending
 * tracking items drain.
 */
namespace Disc2Device.Controls.Destination {
    /// <summary>
    /// List entries of this type stand for an application rather than a device, and only those with
    /// AppType Recode start the launch path in the mouse-down handler.
    /// </summary>
    public class D2DTarget2 {
        public string DisplayName { get; set; }
        public NeroAppType AppType { get; set; }
    }

    public enum NeroAppType {
        Recode = 0,
        Other = 1,
    }

    public partial class AllDestDevices : System.Windows.Controls.UserControl {
        public AllDestDevices() {
            InitializeComponent();
            AllDestDeviceList.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
        }

        /// <summary>
        /// Containers exist only once the status reaches ContainersGenerated, so ContainerFromIndex
        /// can return the selected ListBoxItem only then; earlier statuses and a selection of -1
        /// are ignored.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, System.EventArgs e) {
            if (AllDestDeviceList.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) {
                return;
            }
            int selectedIndex = AllDestDeviceList.SelectedIndex;
            if (selectedIndex < 0) {
                return;
            }
            System.Windows.Controls.ListBoxItem selectedItem = AllDestDeviceList.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as System.Windows.Controls.ListBoxItem;
            if (selectedItem != null) {
                // The selected container gets both logical and keyboard focus, so key presses
                // start from the selected row.
                selectedItem.Focus();
                System.Windows.Input.Keyboard.Focus(selectedItem);
            }
        }

        private void AllDestDeviceList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Return) {
                // The DataContext is cast with as and used without a null check, so this control
                // expects a Disc2DeviceVM as its data context.
                Disc2DeviceVM viewModel = this.DataContext as Disc2DeviceVM;
                viewModel.SelectedTargetDevice = AllDestDeviceList.SelectedItem as D2DCOM.D2DTarget;
                // The index is set to -1 and the change is announced by name, so anything bound to
                // SelectedRecentDeviceIndex is refreshed.
                viewModel.SelectedRecentDeviceIndex = -1;
                viewModel.ReportPropertyChanged("SelectedRecentDeviceIndex");
            }
        }

        private void AllDestDeviceList_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Input.FocusManager.SetFocusedElement(this, AllDestDeviceList);
        }

        private void AllDestDeviceList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Only clicks that land inside a ListBoxItem container count; clicks on empty list
            // area leave the view model unchanged.
            if (System.Windows.Controls.ItemsControl.ContainerFromElement(AllDestDeviceList, e.OriginalSource as System.Windows.DependencyObject) is System.Windows.Controls.ListBoxItem) {
                Disc2DeviceVM viewModel = this.DataContext as Disc2DeviceVM;
                viewModel.SelectedTargetDevice = AllDestDeviceList.SelectedItem as D2DCOM.D2DTarget;
                viewModel.SelectedRecentDeviceIndex = -1;
                viewModel.ReportPropertyChanged("SelectedRecentDeviceIndex");
            }
        }

        /// <summary>
        /// Builds an attribute-only root element, for example Type="DVDVideo" with SourcePath set
        /// to the view model's source directory.
        /// </summary>
        private static System.Xml.Linq.XElement CreateLaunchRecodeInfo(string sourceType, string sourceDir) {
            return new System.Xml.Linq.XElement("LaunchRecodeInfo",
                new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                new System.Xml.Linq.XAttribute("Version", "1"),
                new System.Xml.Linq.XAttribute("Type", sourceType),
                new System.Xml.Linq.XAttribute("SourcePath", sourceDir));
        }

        private void CreateInfoAndLaunch(string appPath, D2DCOM.SourceType type, string sourcePath) {
            Disc2Device.Helper.XmlDoc launchInfo = new Disc2Device.Helper.XmlDoc(CreateLaunchRecodeInfo(type.ToString(), sourcePath));
            // A new GUID in the file name keeps each launch file in the temp directory distinct.
            string launchInfoPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString() + ".launchinfo.xml");
            launchInfo.Save(launchInfoPath, true);
            // The path is wrapped in quotes so a temp path containing spaces arrives as a single
            // argument.
            System.Diagnostics.Process.Start(appPath, string.Format("\"{0}\"", launchInfoPath));

            (this.DataContext as Disc2DeviceVM).SetIsShutDownAppValue(true);
            // After flagging shutdown and hiding the window, this polls every 100 ms until the
            // tracking count reaches zero. It then waits one more second before Shutdown, and the
            // calling thread is blocked for the whole wait.
            Disc2Device.Helper.GAnalyticsHelper.Instance.HideMainWindow();
            while (Disc2Device.Helper.GAnalyticsHelper.Instance.GetTrackingItemCount() > 0) {
                System.Threading.Thread.Sleep(100);
            }
            System.Threading.Thread.Sleep(1000);
            App.Current.Shutdown();
        }

        private void AllDestDeviceList_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            System.Windows.Controls.ListBoxItem item = System.Windows.Controls.ItemsControl.ContainerFromElement(AllDestDeviceList, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListBoxItem;
            if (item == null) {
                return;
            }
            // The mouse position is taken relative to the item and truncated to integers, then
            // tested against the item's own size. For a 200×40 item, a point at (-3, 10) is
            // rejected.
            System.Windows.Point position = System.Windows.Input.Mouse.GetPosition(item);
            System.Drawing.Point mousePoint = new System.Drawing.Point((int)position.X, (int)position.Y);
            System.Drawing.Rectangle itemBounds = new System.Drawing.Rectangle(0, 0, (int)item.ActualWidth, (int)item.ActualHeight);
            if (!itemBounds.Contains(mousePoint)) {
                return;
            }

            // Any other content is treated as a device: it is selected and the recent index
            // cleared. SelectedTargetDevice is set only by the button-up and Return handlers.
            if (!(item.Content is D2DTarget2)) {
                AllDestDeviceList.SelectedItem = item.Content;
                (this.DataContext as Disc2DeviceVM).SelectedRecentDeviceIndex = -1;
                (this.DataContext as Disc2DeviceVM).ReportPropertyChanged("SelectedRecentDeviceIndex");
                return;
            }

            // Application entries of any type other than Recode do nothing on click.
            if ((item.Content as D2DTarget2).AppType != NeroAppType.Recode) {
                return;
            }

            Disc2DeviceVM viewModel = this.DataContext as Disc2DeviceVM;
            // An audio CD source shows an error message, while a source of None returns silently.
            if (viewModel.SourceType == D2DCOM.SourceType.AudioCD) {
                Disc2Device.Helper.D2DMessageBox.ShowClose(Disc2Device.Helper.StringLoader.LoadString("idsErrRecodeNotSupportAudio"), false, null);
                return;
            }
            if (viewModel.SourceType == D2DCOM.SourceType.None) {
                return;
            }

            // IDs are tried in the order 2017, 2016, 2015, each only while appPath is still empty.
            // available keeps the result of the last check made. If 2017 checks true but yields no
            // path and the 2016 check fails, available ends false.
            string appPath = string.Empty;
            bool available = false;
            Ellemex.License.IEllemexApplication application = App.Current.NeroApplication;
            if (application != null) {
                available = application.CheckAndDisplayApplication(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2017_APP_ID, App.Current.MainWindowHandle, null, null, Ellemex.License.WebLinkId.None);
                if (available) {
                    appPath = Disc2Device.Helper.Utils.GetEllemexApplicationPath(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2017_APP_ID);
                }
                if (string.IsNullOrEmpty(appPath)) {
                    available = application.CheckAndDisplayApplication(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2016_APP_ID, App.Current.MainWindowHandle, null, null, Ellemex.License.WebLinkId.None);
                    if (available) {
                        appPath = Disc2Device.Helper.Utils.GetEllemexApplicationPath(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2016_APP_ID);
                    }
                }
                if (string.IsNullOrEmpty(appPath)) {
                    available = application.CheckAndDisplayApplication(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2015_APP_ID, App.Current.MainWindowHandle, null, null, Ellemex.License.WebLinkId.None);
                    if (available) {
                        appPath = Disc2Device.Helper.Utils.GetEllemexApplicationPath(Disc2Device.Helper.Utils.ELLEMEX_RECODE_2015_APP_ID);
                    }
                }
            }

            // available stays false when there is no application object or when the last check
            // failed; both cases return without a message.
            if (!available) {
                return;
            }
            // This is reached only when the last check succeeded but none of the IDs produced a
            // path.
            if (string.IsNullOrEmpty(appPath)) {
                Disc2Device.Helper.D2DMessageBox.ShowClose(Disc2Device.Helper.StringLoader.LoadString("idsErrRecodeNotInstall"), false, null);
                return;
            }

            Disc2Device.Helper.GAnalyticsHelper analytics = Disc2Device.Helper.GAnalyticsHelper.Instance;
            // At most one source-specific pair is sent, for AVCHD, BD or DVD video; the three
            // general events below are sent for every source that gets this far.
            if (viewModel.SourceType == D2DCOM.SourceType.AVCHDVideo) {
                analytics.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                analytics.TrackEvent("Level 2", "Rip from AVCHD", "Rip from video disc", "Start screen");
            }
            if (viewModel.SourceType == D2DCOM.SourceType.BDVideo) {
                analytics.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                analytics.TrackEvent("Level 2", "Rip from BD", "Rip from video disc", "Start screen");
            }
            if (viewModel.SourceType == D2DCOM.SourceType.DVDVideo) {
                analytics.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                analytics.TrackEvent("Level 2", "Rip from DVD-Video", "Rip from video disc", "Start screen");
            }
            analytics.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
            analytics.TrackEvent("Level 2", "Rip disc to Nero Recode", "Rip disc to", "Start screen");
            analytics.TrackEvent("Level 3", "Rip disc to video to Nero Recode", "Rip disc to Nero Recode", "Start screen");

            // Control does not come back to the user, because CreateInfoAndLaunch ends by shutting
            // the application down.
            CreateInfoAndLaunch(appPath, viewModel.SourceType, viewModel.SourceDir);
        }
    }
}
