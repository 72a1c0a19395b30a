/*
 * Handles the Back command. When the DataContext is a Disc2DeviceVM, it stops playback and returns
 * the wizard to the destination step. It also shows the animation and switches hwndTarget to
 * software rendering. With any other DataContext it does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Disc2Device.Controls.Source
{
    public partial class BackButtonControl : UserControl
    {
        public BackButtonControl()
        {
            InitializeComponent();
        }

        private void Back_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var vm = DataContext as Disc2DeviceVM;

            if (vm != null)
            {
                Infra.SafeCOMCall(() => vm.PlaybackController.Stop(), false);                
                vm.CurrentStep              = DiscToDeviceStep.SelectDestination;
                vm.IsAnimationVisible       = Visibility.Visible;
                // The visibility is assigned directly and its change notification is raised
                // explicitly so bindings update.
                vm.ReportPropertyChanged("IsAnimationVisible");
                vm.hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            }
        }

    }
}
