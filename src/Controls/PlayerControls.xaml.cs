/*
 * Routes the play, pause and volume commands to the playback controller of the Disc2DeviceVM in
 * the DataContext. The volume command toggles mute rather than setting a level. Each handler does
 * nothing when the DataContext is not that view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for PlayerControls.xaml
    /// </summary>
    public partial class PlayerControls : UserControl
    {
        public PlayerControls()
        {
            InitializeComponent();
        }

        private void Play_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Disc2DeviceVM context = DataContext as Disc2DeviceVM;
            if (context != null)
            {
                context.PlaybackController.Play();
            }
        }

        private void Pause_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Disc2DeviceVM context = DataContext as Disc2DeviceVM;
            if (context != null)
            {
                context.PlaybackController.Pause();
            }
        }

        private void Volume_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Disc2DeviceVM context = DataContext as Disc2DeviceVM;
            if (context != null)
            {
                // The toggle reads the current state, so running the command twice restores the
                // original mute setting.
                context.PlaybackController.IsMuted = !context.PlaybackController.IsMuted;
            }
        }
    }
}
