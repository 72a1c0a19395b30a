/*
 * Code-behind for a playback slider. Clicking the track jumps the value in proportion to where the
 * click lands. IsSeeking is true from the start of a thumb drag until the drag completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for PlaybackSliderControl.xaml
    /// </summary>
    public partial class PlaybackSliderControl : UserControl
    {
        public static readonly DependencyProperty IsSeekingProperty =
            DependencyProperty.Register(nameof(IsSeeking), typeof(bool), typeof(PlaybackSliderControl),
                new PropertyMetadata(false));
        public bool IsSeeking
        {
            get => (bool)GetValue(IsSeekingProperty);
            set => SetValue(IsSeekingProperty, value);
        }

        private void RepeatButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double sliderWidth = PlaybackSlider.ActualWidth;
            // Before layout the width is zero, so clicks are ignored rather than dividing by zero.
            if (sliderWidth > 0)
            {
                double clickPosition = e.GetPosition(PlaybackSlider).X;
                // A click at x = 150 on a slider 300 wide with Maximum 3600 sets the value to
                // 1800. The formula does not use Minimum.
                PlaybackSlider.Value = clickPosition / sliderWidth * PlaybackSlider.Maximum;
                
            }
        }

        public PlaybackSliderControl()
        {
            InitializeComponent();
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            IsSeeking = false;
        }

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            IsSeeking = true;
        }
    }
}
