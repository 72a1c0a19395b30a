using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Disc2Device.Helper;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for VideoPlayerControl.xaml
    /// </summary>
    public partial class VideoPlayerControl : UserControl
    {
        public VideoPlayerControl()
        {
            InitializeComponent();
            Loaded += VideoPlayerControl_Loaded;
            Unloaded += VideoPlayerControl_Unloaded;
        }

        /// <summary>
        /// Unloading releases the shared player window: it is hidden and the view model reference
        /// cleared, so a later Loaded, and the Unloaded after it, see null unless something sets it
        /// again.
        /// </summary>
        void VideoPlayerControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is Disc2DeviceVM)
            {
                Disc2DeviceVM vm = DataContext as Disc2DeviceVM;
                vm.PlayerWindow?.Hide();
                vm.PlayerWindow = null;
            }
        }

        void VideoPlayerControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is Disc2DeviceVM)
            {
                Disc2DeviceVM vm = DataContext as Disc2DeviceVM;
                // The overlay is taken from the view model each time the control loads, so it
                // follows whatever window the view model holds then.
                PlayerHost.Overlay = vm.PlayerWindow;
            }
        }

        private void PlayerHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the width follows the host; the overlay may be absent before Loaded or after
            // Unloaded.
            if ( PlayerHost.Overlay != null )
                PlayerHost.Overlay.Width = PlayerHost.ActualWidth;
        }

        /// <summary>
        /// Call after the host moves, since the overlay does not track the host's position on its
        /// own.
        /// </summary>
        public void Reposition()
        {
            if (PlayerHost.Overlay != null)
                PlayerHost.UpdateOverlayPosition();
        }
    }
}
