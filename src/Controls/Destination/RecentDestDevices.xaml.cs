namespace Disc2Device.Controls.Destination {
    public partial class RecentDestDevices : System.Windows.Controls.UserControl {
        public RecentDestDevices() {
            InitializeComponent();
        }

        private void RecentDestDeviceList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Return) {
                Disc2DeviceVM viewModel = this.DataContext as Disc2DeviceVM;
                viewModel.SelectedTargetDevice = RecentDestDeviceList.SelectedItem as D2DCOM.D2DTarget;
                // Choosing from the recent list clears the selection in the full list, mirroring
                // the full-list control.
                viewModel.SelectedDeviceIndex = -1;
                viewModel.ReportPropertyChanged("SelectedDeviceIndex");
            }
        }

        private void RecentDestDeviceList_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Input.FocusManager.SetFocusedElement(this, RecentDestDeviceList);
        }

        private void RecentDestDeviceList_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (System.Windows.Controls.ItemsControl.ContainerFromElement(RecentDestDeviceList, e.OriginalSource as System.Windows.DependencyObject) is System.Windows.Controls.ListBoxItem) {
                Disc2DeviceVM viewModel = this.DataContext as Disc2DeviceVM;
                viewModel.SelectedTargetDevice = RecentDestDeviceList.SelectedItem as D2DCOM.D2DTarget;
                viewModel.SelectedDeviceIndex = -1;
                viewModel.ReportPropertyChanged("SelectedDeviceIndex");
            }
        }

        private void RecentDestDeviceList_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            System.Windows.Controls.ListBoxItem item = System.Windows.Controls.ItemsControl.ContainerFromElement(RecentDestDeviceList, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.ListBoxItem;
            if (item == null) {
                return;
            }
            System.Windows.Point position = System.Windows.Input.Mouse.GetPosition(item);
            System.Drawing.Point mousePoint = new System.Drawing.Point((int)position.X, (int)position.Y);
            System.Drawing.Rectangle itemBounds = new System.Drawing.Rectangle(0, 0, (int)item.ActualWidth, (int)item.ActualHeight);
            if (itemBounds.Contains(mousePoint)) {
                RecentDestDeviceList.SelectedItem = item.Content;
                (this.DataContext as Disc2DeviceVM).SelectedDeviceIndex = -1;
                (this.DataContext as Disc2DeviceVM).ReportPropertyChanged("SelectedDeviceIndex");
            }
        }
    }
}
