/*
 * Backs a loading indicator control. Its visibility, instant-show flag and text are dependency
 * properties that can be bound from XAML. When IsVisible turns false, its change callback also
 * clears ShowInstantly. The next show therefore starts with that flag off unless a caller sets it
 * again.
 */
using System.Windows;
using System.Windows.Controls;
using Disc2Device.Helper;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Logika interakcji dla klasy LoadingIndicator.xaml
    /// </summary>
    public partial class LoadingIndicator : UserControl
    {
        private static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(LoadingIndicator),
                new UIPropertyMetadata(false, IsVisible_Changed));
        public static readonly DependencyProperty ShowInstantlyProperty =
            DependencyProperty.Register(nameof(ShowInstantly), typeof(bool), typeof(LoadingIndicator),
                new UIPropertyMetadata(false));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(LoadingIndicator),
            new UIPropertyMetadata(StringLoader.LoadString("idsWait")));

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        private static void IsVisible_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // We always turn off the instantly flag when setting IsVisible to false
            if (false.Equals(e.NewValue))
            {
                // This runs for every change to false, whether it comes from a binding or from
                // code. A change to true leaves ShowInstantly as it is.
                sender.SetValue(ShowInstantlyProperty, false);
            }
        }

        public bool ShowInstantly
        {
            get { return (bool)GetValue(ShowInstantlyProperty); }
            set { SetValue(ShowInstantlyProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public LoadingIndicator()
        {
            InitializeComponent();
        }
    }
}
