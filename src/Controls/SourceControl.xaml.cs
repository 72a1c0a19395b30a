/*
 * Code-behind for the source list. Send hands the selected items to the view model. Rename swaps a
 * TextBlock label for an editing TextBox in a popup. A button opens a web page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Disc2Device.Helper;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using System.Threading;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for SourceControl.xaml
    /// </summary>
    public partial class SourceControl : UserControl
    {
        public SourceControl()
        {
            InitializeComponent();
        }

        private void Send_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // With any other DataContext the command does nothing.
            Disc2DeviceVM vm = DataContext as Disc2DeviceVM;

            if (vm != null)
                vm.SendSelectedSourceItems();            
        }

        private void Rename_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter must be the label TextBlock; without one, renaming stops here.
            if (e.Parameter == null)
                return;

            TextBlock tb = (e.Parameter as TextBlock);
            // Deferred through the dispatcher so the popup opens after the current command
            // handling.
            Dispatcher.BeginInvoke(new ThreadStart(delegate()
            {
                // Assumes the label's parent is a Grid whose second child is the Popup holding a
                // TextBox.
                Popup popup = (tb.Parent as Grid).Children[1] as Popup;
                // The label is hidden so only the editor shows in its place.
                tb.Visibility = Visibility.Collapsed;
                FormattedText ft = new FormattedText(tb.Text,
                                                    CultureInfo.CurrentUICulture,
                                                    FlowDirection.LeftToRight,
                                                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                                    tb.FontSize,
                                                    tb.Foreground);

                // StaysOpen keeps the popup open while focus moves into its TextBox.
                popup.IsOpen = true;
                popup.StaysOpen = true;
                popup.Child.Focus();                    
                // All text is then selected, so typing replaces the old name.
                Keyboard.Focus(popup.Child);
                (popup.Child as TextBox).SelectionStart = 0;
                (popup.Child as TextBox).SelectionLength = (popup.Child as TextBox).Text.Length;
            }));
        }

        private void btn_GraceNote_Click(object sender, RoutedEventArgs e)
        {
            // The address is opened by the shell's default handler for web links.
            System.Diagnostics.Process.Start("http://www.gracenote.com");
        }
    } 
}
