using System.Windows;
using System.Windows.Controls;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for SpecialControl.xaml
    /// </summary>
    public partial class SpecialControl : UserControl
    {
        // Create a custom routed event by first registering a RoutedEventID
        // This event uses the bubbling routing strategy
        public static readonly RoutedEvent WantHideEvent = EventManager.RegisterRoutedEvent(
            "WantHide", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SpecialControl));

        // Provide CLR accessors for the event
        public event RoutedEventHandler WantHide
        {
            add => AddHandler(WantHideEvent, value);
            remove => RemoveHandler(WantHideEvent, value);
        }

        public SpecialControl()
        {
            InitializeComponent();
        }
        void RaiseWantHideEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(SpecialControl.WantHideEvent);
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// WantHide bubbles, so a parent can hide this control without holding a reference to it.
        /// </summary>
        private void specialButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseWantHideEvent();
        }

        /// <summary>
        /// Only acts when the DataContext is a Disc2DeviceVM; otherwise the click changes nothing
        /// and shows no message.
        /// </summary>
        private void ResetBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext != null && DataContext is Disc2DeviceVM)
            {
                ((Disc2DeviceVM)DataContext).ResetBrowseLocations();
                notificationText.Text = "Locations have been reset - Please restart application.";
            }
        }
    }
}
